/*
 * These tests check which config files in the scripts folder `DBConfig` picks for a question ID,
 * and in what order. The constructor creates a fresh temp setup folder with an `Admin/UFDBTMP`
 * subfolder and writes the settings files pointing at it. `Dispose` removes both. `ConfigFiles`
 * writes each named file with a minimal XML body, runs `GetConfig` on a `DBConfig` that has an
 * empty account list, and returns the names it kept.
 */
using System;
using System.Collections;
using System.IO;
using Xunit;

namespace DBEnginSys.Tests
{
	public class ConfigFileTests : IDisposable
	{
		private string setupPath = Path.Combine(Path.GetTempPath(), "dbe-config-" + Guid.NewGuid().ToString("N"));
		private string scriptPath;

		public ConfigFileTests()
		{
			scriptPath = Path.Combine(setupPath, "Admin", "UFDBTMP");
			Directory.CreateDirectory(scriptPath);
			Settings.Write("127.0.0.1,1", "sa", "", "", "12.10", setupPath);
		}

		public void Dispose()
		{
			Directory.Delete(setupPath, true);
			Settings.Delete();
		}

		private ArrayList ConfigFiles(string questionID, params string[] files)
		{
			foreach (string file in files)
				File.WriteAllText(Path.Combine(scriptPath, file), "<config />");
			DBConfig dbConfig = new DBConfig(questionID);
			dbConfig.SetupPath = setupPath;
			dbConfig.UFDataList = new ArrayList();
			dbConfig.SpusConfig = new SpusConfig();
			dbConfig.GetConfig();
			return dbConfig.ConfigFiles;
		}

		[Fact]
		public void AllTakesConfigXmlFirstThenNumberAndDate()
		{
			// For "all", the assertion expects `config.xml` first. The numbered, dated files
			// follow, ordered by the first number and then by the date parts, so 1-2000 comes
			// before 1-2001, which comes before 2-2000. A non-numeric part, a file with no date
			// parts and another prefix are all left out.
			ArrayList files = ConfigFiles("all", "config-2-2000-7-1.xml", "config-1-2001-7-2.xml", "config.xml",
				"config-1-2000-121-054210330.xml", "config-x-2000-7-3.xml", "config-3-2000.xml", "other-1-2000-7-4.xml");
			Assert.Equal(new object[] { "config.xml", "config-1-2000-121-054210330.xml", "config-1-2001-7-2.xml", "config-2-2000-7-1.xml" },
				files.ToArray());
		}

		[Fact]
		public void IssueNumberTakesOnlyItsOwnFile()
		{
			// With an issue number, only `config-<number>.xml` is expected to match. Plain
			// `config.xml`, a dated file ending in that number, and the next number are all
			// excluded.
			ArrayList files = ConfigFiles("00017304", "config.xml", "config-00017304.xml", "config-1-2000-00017304.xml", "config-00017305.xml");
			Assert.Equal(new object[] { "config-00017304.xml" }, files.ToArray());
		}
	}
}
