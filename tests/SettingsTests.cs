/*
 * These tests drive the settings window that `Program.Run` opens when given no arguments. A
 * `Modals` handler fills its text boxes and presses its buttons. The constructor creates the setup
 * folder and points the install-path and version registry keys at it. It also deletes any saved
 * settings and creates `UFSystem` plus two account databases on the server. Each test then checks
 * the exit code, the messages the window showed, and what `SpusConfig` reads back from the saved
 * files.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace DBEnginSys.Tests
{
	/// <summary>The settings window that a start with no arguments opens, against the SQL Server stand-in.</summary>
	public class SettingsTests : IDisposable
	{
		private string setupPath = Path.Combine(Path.GetTempPath(), "dbe-settings-" + Guid.NewGuid().ToString("N"));
		// The window reads the setup file beside the running exe, which here is the test host.
		private string setupFile = Path.Combine(Application.StartupPath, "MultiVerSetup.config.xml");
		private bool copied;

		public SettingsTests()
		{
			Directory.CreateDirectory(Path.Combine(setupPath, "Admin", "UFDBTMP"));
			// `copied` is true only when the file was missing, so `Dispose` deletes only a file
			// this fixture put there.
			copied = !File.Exists(setupFile);
			if (copied)
				File.Copy(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "MultiVerSetup.config.xml"), setupFile);
			Program.ClearRegistry();
			Program.SetRegistry(@"SOFTWARE\Selsaro\WF\V8.700\Install\CurrentInstPath", setupPath);
			Program.SetRegistry(@"SOFTWARE\Selsaro\WF\V8.700\Version", "12.10");
			Settings.Delete();
			Sql.NewDatabase("UFSystem");
			Sql.NewAccount("UFDATA_031_2015", "12.10", "zh-CN");
			Sql.NewAccount("UFDATA_032_2015", "12.10", "zh-CN");
		}

		public void Dispose()
		{
			Directory.Delete(setupPath, true);
			if (copied)
				File.Delete(setupFile);
			Settings.Delete();
			Program.ClearRegistry();
		}

		private static Control Find(Form form, string name)
		{
			// This searches nested controls and takes the first match; it throws if no control has
			// that name.
			return form.Controls.Find(name, true)[0];
		}

		private static void Click(Form form, string name)
		{
			((Button)Find(form, name)).PerformClick();
		}

		[Fact]
		public void OkSavesServerLoginAndCheckedAccounts()
		{
			string[] listed = null;
			// The handler runs for each modal form found on a tick. The `listed` guard makes it
			// fill the window only once, so later ticks leave any further form untouched.
			using (Modals modals = new Modals(form =>
			{
				if (listed != null)
					return;
				Find(form, "txtServer").Text = Sql.Server;
				Find(form, "txtUserName").Text = Sql.User;
				Find(form, "txtUserPwd").Text = Sql.Password;
				// `btnGetDB` loads `lstDB` from the server, so the items must be read and checked
				// only after this click.
				Click(form, "btnGetDB");
				CheckedListBox accounts = (CheckedListBox)Find(form, "lstDB");
				listed = new string[accounts.Items.Count];
				accounts.Items.CopyTo(listed, 0);
				accounts.SetItemChecked(accounts.Items.IndexOf("UFDATA_031_2015"), true);
				Click(form, "btnOK");
			}))
			{
				Assert.Equal(0, Program.Run());
			}
			Assert.Contains("UFDATA_031_2015", listed);
			Assert.Contains("UFDATA_032_2015", listed);
			// The list offers account databases but not the system database.
			Assert.DoesNotContain("UFSYSTEM", listed);
			// A new `SpusConfig` reads back the files that the OK click just saved.
			SpusConfig config = new SpusConfig();
			Assert.True(config.AutoUpgrade);
			Assert.Equal(Sql.Server, config.ServerName);
			Assert.False(config.WindowsAuth);
			Assert.Equal(Sql.User, config.UserName);
			Assert.Equal(Sql.Password, config.Password);
			// The password must be stored in the settings file in some form other than plain text.
			Assert.DoesNotContain(Sql.Password, File.ReadAllText(Settings.Folder + "SpusConfig.xml"));
			Assert.Equal(new object[] { "UFDATA_031_2015" }, config.UFDataList.ToArray());
			Assert.Equal("12.10", config.U8Version);
			Assert.Equal(setupPath, config.SetupPath);
		}

		[Fact]
		public void SaveErrorIsShownAndKeepsTheWindowOpen()
		{
			// Clearing the registry removes the install path, so saving on OK fails.
			Program.ClearRegistry();
			int step = 0;
			using (Modals modals = new Modals(form =>
			{
				// Tick 1 fills the form and presses OK. The save error keeps the window open, so a
				// second tick sees it and presses Cancel. `step` ending at 2 shows there was
				// exactly one retry.
				step++;
				if (step == 1)
				{
					Find(form, "txtServer").Text = Sql.Server;
					Find(form, "txtUserName").Text = Sql.User;
					Find(form, "txtUserPwd").Text = Sql.Password;
					Click(form, "btnGetDB");
					((CheckedListBox)Find(form, "lstDB")).SetItemChecked(0, true);
					Click(form, "btnOK");
				}
				else
					Click(form, "btnCancel");
			}))
			{
				Assert.Equal(0, Program.Run());
				Assert.Equal(2, step);
				Assert.Contains("注册表中找不到安装路径", modals.Messages[0]);
			}
		}

		[Fact]
		public void EmptyServerAndMissingUserNameAreRefused()
		{
			int step = 0;
			using (Modals modals = new Modals(form =>
			{
				step++;
				// Round 1 leaves the server empty and round 2 empties the user name. Each is
				// refused with one message while the window stays open, and round 3 cancels.
				if (step == 1)
				{
					Find(form, "txtServer").Text = "";
					Click(form, "btnOK");
				}
				else if (step == 2)
				{
					Find(form, "txtServer").Text = Sql.Server;
					Find(form, "txtUserName").Text = "";
					Click(form, "btnOK");
				}
				else
					Click(form, "btnCancel");
			}))
			{
				Assert.Equal(0, Program.Run());
				Assert.Equal(new[] { "请输入数据库服务器！", "请输入用户名！" }, modals.Messages.ToArray());
			}
			// Neither refused OK may have written the settings files.
			Assert.False(SpusConfig.ConfigFilesExists());
		}
	}
}
