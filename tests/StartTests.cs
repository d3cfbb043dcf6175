/*
 * These tests check how `Program.Run` stops at start depending on registry keys. The constructor
 * and `Dispose` both clear the registry, so each test begins with none of these keys.
 */
using System;
using System.IO;
using Xunit;

namespace DBEnginSys.Tests
{
	public class StartTests : IDisposable
	{
		public StartTests()
		{
			Program.ClearRegistry();
		}

		public void Dispose()
		{
			Program.ClearRegistry();
		}

		[Fact]
		public void BasePatchWithoutNewerPatchStopsWith25001()
		{
			// The base patch key alone, with no newer patch, makes the start check fail with code
			// 25001 and two messages.
			Program.SetRegistry(@"SOFTWARE\Selsaro\WF\V8.700\SPINFO\CP-U872-2389-090811-RP", null);
			using (Modals modals = new Modals())
			{
				Assert.Equal(25001, Program.Run("-o", "-all"));
				Assert.Equal(2, modals.Messages.Count);
				Assert.Contains("系统出现未知错误", modals.Messages[0]);
			}
		}

		[Fact]
		public void NewerPatchPassesTheCheck()
		{
			Program.SetRegistry(@"SOFTWARE\Selsaro\WF\V8.700\SPINFO\CP-U872-2389-090811-RP", null);
			// This creates the newer patch key as a folder so the patch check passes. The no-run
			// key then ends the start with 0 and no messages.
			Directory.CreateDirectory(Program.NewerPatchFolder);
			Program.SetRegistry(@"SOFTWARE\Selsaro\WF\V8.700\Install\Installed\NoRunDBEnginSys", null);
			using (Modals modals = new Modals())
			{
				Assert.Equal(0, Program.Run());
				Assert.Empty(modals.Messages);
			}
		}

		[Fact]
		public void NoRunKeyEndsWithZeroAndRunsNothing()
		{
			Program.SetRegistry(@"SOFTWARE\Selsaro\WF\V8.700\Install\Installed\NoRunDBEnginSys", null);
			// The log is read before the run so the final assertion can show the run appended
			// nothing.
			string log = Program.ReadLog();
			using (Modals modals = new Modals())
			{
				Assert.Equal(0, Program.Run());
				Assert.Empty(modals.Messages);
				Assert.Empty(modals.Forms);
			}
			Assert.Equal(log, Program.ReadLog());
		}
	}
}
