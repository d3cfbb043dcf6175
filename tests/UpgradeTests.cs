/*
 * These tests run upgrades end to end through `Program.Run` against a live database server. The
 * constructor builds a fresh scripts folder, sets the version key, and writes settings that name
 * one account. It then creates `UFSystem` and that account with version 12.10 and two locales.
 * `Script` and `Config` lay out the SQL files and a `config-<number>.xml` listing them, and each
 * test passes the same number in its `-n:` argument. Tests assert the exit code, the messages
 * shown, which tables exist, and the text the run appended to the log.
 */
using System;
using System.Data;
using System.IO;
using Xunit;

namespace DBEnginSys.Tests
{
	/// <summary>Upgrades through the program's start, against the SQL Server stand-in.</summary>
	public class UpgradeTests : IDisposable
	{
		private const string Account = "UFDATA_021_2015";
		private string setupPath = Path.Combine(Path.GetTempPath(), "dbe-upgrade-" + Guid.NewGuid().ToString("N"));
		private string scriptPath;

		public UpgradeTests()
		{
			scriptPath = Path.Combine(setupPath, "Admin", "UFDBTMP");
			Directory.CreateDirectory(scriptPath);
			Program.ClearRegistry();
			Program.SetRegistry(@"SOFTWARE\Selsaro\WF\V8.700\Version", "12.10");
			Settings.Write(Sql.Server, Sql.User, Sql.Password, Account, "12.10", setupPath);
			Sql.NewDatabase("UFSystem");
			Sql.NewAccount(Account, "12.10", "zh-CN", "en-US");
		}

		public void Dispose()
		{
			Directory.Delete(setupPath, true);
			Settings.Delete();
			Program.ClearRegistry();
		}

		private void Script(string name, string text)
		{
			// Backslashes become '/' so that a plugin path such as `PlugA\a_nl.sql` turns into a
			// real subfolder.
			string file = Path.Combine(scriptPath, name.Replace('\\', '/'));
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, text);
		}

		private void Config(string number, string ufsystem, params string[] ufdata)
		{
			// The `ufsystem` element names one script for `UFSystem`; `ufdata` lists any number of
			// scripts for the account.
			string xml = "<config><ufsystem><file>" + ufsystem + "</file></ufsystem><ufdata>";
			foreach (string file in ufdata)
				xml += "<file>" + file + "</file>";
			File.WriteAllText(Path.Combine(scriptPath, "config-" + number + ".xml"), xml + "</ufdata></config>");
		}

		/// <summary>Upgrades hidden with one config file that names only this component; gives what the run logged.</summary>
		private string UpgradeWithComponent(string number, string component, int exitCode)
		{
			// The config names only a `ufdatadll` component and no SQL scripts.
			File.WriteAllText(Path.Combine(scriptPath, "config-" + number + ".xml"),
				"<config><ufdatadll><dll>" + component + "</dll></ufdatadll></config>");
			string log = Program.ReadLog();
			using (Modals modals = new Modals())
			{
				Assert.Equal(exitCode, Program.Run("-n:ab-12-" + number, "hidden"));
			}
			// Cutting off the old length leaves only what this run appended, which relies on the
			// log only growing.
			return Program.ReadLog().Substring(log.Length);
		}

		private static bool TableExists(string database, string table)
		{
			// This counts user tables with exactly this name, so 1 means the table exists.
			return Sql.Query(database, "SELECT 1 FROM sysobjects WHERE name='" + table + "' AND xtype='U'").Rows.Count == 1;
		}

		[Fact]
		public void WindowedUpgradeRunsBatchesInOrderAndRecordsThePatch()
		{
			Script("sys.sql", "create table sys_t (id int)\nGO\ninsert into sys_t values (1)\n");
			// Batches split at GO lines, including a lower-case "go" with surrounding tab and
			// space. The last insert uses `max(id) + 1`, giving 2 only if the first insert already
			// ran. A second row with the second name therefore proves the batches ran in order.
			Script("data_cn__up.sql", "create table data_t (id int, name nvarchar(20))\n\tgo \ninsert into data_t values (1, N'一')\nGO\ninsert into data_t select max(id) + 1, N'二' from data_t\n");
			Config("1001", "sys.sql", "data_cn__up.sql");
			string log = Program.ReadLog();
			using (Modals modals = new Modals())
			{
				// `-o` runs with a window, and a success shows exactly one message.
				Assert.Equal(0, Program.Run("-o", "-n:ab-12-1001"));
				Assert.Equal(new[] { "数据库升级成功！" }, modals.Messages.ToArray());
			}
			Assert.Equal(1, Sql.Query("UFSystem", "select count(*) from sys_t").Rows[0][0]);
			DataTable rows = Sql.Query(Account, "select id, name from data_t order by id");
			Assert.Equal(2, rows.Rows.Count);
			Assert.Equal("二", rows.Rows[1][1]);
			// The patch number is recorded in `UA_PatchList` of both the system database and the
			// account.
			Assert.Equal("1001", Sql.Query("UFSystem", "select patchNumber from UA_PatchList").Rows[0][0]);
			Assert.Equal("1001", Sql.Query(Account, "select patchNumber from UA_PatchList").Rows[0][0]);
			string added = Program.ReadLog().Substring(log.Length);
			Assert.Contains("开始升级数据库 " + Account, added);
			Assert.Contains("data_cn__up.sql执行成功", added);
			Assert.Contains("--升级成功", added);
		}

		[Fact]
		public void HiddenUpgradeSkipsScriptsOfOtherLanguagesAndPlugins()
		{
			// The account lists only PlugA as a plugin, so PlugA's script is expected to run and
			// PlugB's to be skipped.
			Sql.Execute(Account, "CREATE TABLE AA_Plugins (cPluginID nvarchar(20))");
			Sql.Execute(Account, "INSERT INTO AA_Plugins VALUES ('PlugA')");
			Script("sys.sql", "select 1\n");
			Script("en_en.sql", "create table en_t (id int)");
			Script("tw_tw.sql", "create table tw_t (id int)");
			Script("all_nl.sql", "create table nl_t (id int)");
			Script(@"PlugA\a_nl.sql", "create table pluga_t (id int)");
			Script(@"PlugB\b_nl.sql", "create table plugb_t (id int)");
			Config("1002", "sys.sql", "en_en.sql", "tw_tw.sql", "all_nl.sql", @"PlugA\a_nl.sql", @"PlugB\b_nl.sql");
			using (Modals modals = new Modals())
			{
				Assert.Equal(0, Program.Run("-n:ab-12-1002", "hidden"));
				Assert.Empty(modals.Messages);
			}
			// With zh-CN and en-US installed, the `_en` and `_nl` scripts are expected to run and
			// the `_tw` script to be skipped.
			Assert.True(TableExists(Account, "en_t"));
			Assert.True(TableExists(Account, "nl_t"));
			Assert.True(TableExists(Account, "pluga_t"));
			Assert.False(TableExists(Account, "tw_t"));
			Assert.False(TableExists(Account, "plugb_t"));
		}

		[Fact]
		public void PlainIssueNumberUpgradesItsOwnFile()
		{
			Script("plain.sql", "create table plain_t (id int)");
			Config("1008", "plain.sql");
			using (Modals modals = new Modals())
			{
				// A bare number without the prefix still selects `config-1008.xml`.
				Assert.Equal(0, Program.Run("-n:1008", "hidden"));
				Assert.Empty(modals.Messages);
			}
			Assert.True(TableExists("UFSystem", "plain_t"));
		}

		[Fact]
		public void FailingScriptIsRolledBackAndEndsWith25001()
		{
			Script("sys.sql", "select 1\n");
			// The first batch creates `bad_t` and the second fails. `bad_t` being absent
			// afterwards shows the account's whole script was rolled back.
			Script("bad_nl.sql", "create table bad_t (id int)\nGO\ninsert into no_such_table values (1)\n");
			Config("1003", "sys.sql", "bad_nl.sql");
			string log = Program.ReadLog();
			using (Modals modals = new Modals())
			{
				Assert.Equal(25001, Program.Run("-o", "-n:ab-12-1003"));
				Assert.Equal(new[] { "执行升级脚本出错，数据库升级失败！" }, modals.Messages.ToArray());
			}
			Assert.False(TableExists(Account, "bad_t"));
			// The failing statement is written to the log.
			Assert.Contains("insert into no_such_table", Program.ReadLog().Substring(log.Length));
		}

		[Fact]
		public void DifferentDatabaseVersionStopsTheUpgrade()
		{
			// The account now reports 11.10 while the settings say 12.10, so the upgrade is
			// refused before any account script runs.
			Sql.Execute(Account, "UPDATE AccInformation SET cValue='11.10'");
			Script("sys.sql", "select 1\n");
			Script("v_nl.sql", "create table v_t (id int)");
			Config("1004", "sys.sql", "v_nl.sql");
			using (Modals modals = new Modals())
			{
				Assert.Equal(25001, Program.Run("-n:ab-12-1004", "hidden"));
				Assert.Contains("版本不匹配", modals.Messages[0]);
			}
			Assert.False(TableExists(Account, "v_t"));
		}

		[Fact]
		public void ComponentRunsWithAnOpenConnection()
		{
			// The component is loaded by name and run, and the log records its success.
			Assert.Contains("UpgradeSample.Component 执行成功", UpgradeWithComponent("1006", "UpgradeSample.Component", 0));
		}

		[Fact]
		public void MissingComponentEndsWith25001()
		{
			// A component that cannot be found logs an error and ends with 25001.
			Assert.Contains("升级NoSuch.Component错误", UpgradeWithComponent("1007", "NoSuch.Component", 25001));
		}

		[Fact]
		public void MissingAccountFailsTheStartCheckAndOpensTheSettingsWindow()
		{
			// This overwrites the settings to name an account database that does not exist.
			Settings.Write(Sql.Server, Sql.User, Sql.Password, "UFDATA_999_2015", "12.10", setupPath);
			using (Modals modals = new Modals())
			{
				// The failed connection check shows its message first and then opens the settings
				// window, which `Modals` closes. The run still ends with 0.
				Assert.Equal(0, Program.Run("-n:ab-12-1005", "hidden"));
				Assert.StartsWith("数据库 UFDATA_999_2015 连接不成功", modals.Messages[0]);
				Assert.Equal(new[] { "ConfigForm" }, modals.Forms.ToArray());
			}
		}
	}
}
