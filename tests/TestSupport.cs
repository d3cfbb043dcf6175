using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DBEnginSys;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DBEnginSys.Tests
{
	/// <summary>Runs the program's Main in this process, as a fresh start would.</summary>
	static class Program
	{
		public static int Run(params string[] args)
		{
			Type main = typeof(MainClass);
			BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
			main.GetField("_bHide", flags).SetValue(null, true);
			main.GetField("_questionID", flags).SetValue(null, "");
			main.GetField("_bShowConfig", flags).SetValue(null, false);
			main.GetField("_bCancel", flags).SetValue(null, false);
			return (int)main.GetMethod("Main", flags).Invoke(null, new object[] { args });
		}

		public static string LogFile
		{
			get { return AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "DBLog.txt"; }
		}

		public static string ReadLog()
		{
			return File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
		}

		/// <summary>
		/// A newer patch key made as a folder in its own case, which Mono lists as it is (its
		/// Registry API would create it in lower case).
		/// </summary>
		public const string NewerPatchFolder = "/etc/mono/registry/LocalMachine/software/selsaro/wf/v8.700/spinfo/CP-U872-2389-090815-RP";

		/// <summary>Removes every registry key the tests may have made.</summary>
		public static void ClearRegistry()
		{
			// Mono's DeleteSubKeyTree throws over a key folder it did not create in lower case.
			if (Directory.Exists(NewerPatchFolder))
				Directory.Delete(NewerPatchFolder);
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Selsaro", false);
		}

		public static void SetRegistry(string path, string value)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
			{
				if (value != null)
					key.SetValue("", value);
			}
		}
	}

	/// <summary>The SQL Server stand-in that tests/run.sh starts, reached with SqlClient as the program reaches it.</summary>
	static class Sql
	{
		public const string Server = "127.0.0.1";
		public const string User = "sa";
		public const string Password = "dbe-test";

		private static string ConnectionString(string database)
		{
			return "data source=" + Server + ";user id=" + User + ";password=" + Password + ";initial catalog=" + database;
		}

		public static DataTable Query(string database, string sql)
		{
			return DBAccess.ExecuteDataSet(ConnectionString(database), sql).Tables[0];
		}

		public static void Execute(string database, string sql)
		{
			DBAccess.ExecuteSql(ConnectionString(database), sql);
		}

		/// <summary>A new, empty database; one that an earlier run left is dropped first.</summary>
		public static void NewDatabase(string name)
		{
			Execute("master", "IF NOT EXISTS (SELECT 1 FROM sysdatabases WHERE name='" + name + "') CREATE DATABASE " + name);
			foreach (DataRow table in Query(name, "SELECT name FROM sysobjects WHERE xtype='U'").Rows)
				Execute(name, "DROP TABLE " + table[0]);
		}

		/// <summary>An account database with its version row and languages.</summary>
		public static void NewAccount(string name, string version, params string[] locales)
		{
			NewDatabase(name);
			Execute(name, "CREATE TABLE AccInformation (cSysID nvarchar(10), cID nvarchar(10), cName nvarchar(100), cValue nvarchar(100))");
			Execute(name, "INSERT INTO AccInformation VALUES ('AA', '99', 'version', '" + version + "')");
			Execute(name, "CREATE TABLE U8LangDefine (localeID nvarchar(10))");
			foreach (string locale in locales)
				Execute(name, "INSERT INTO U8LangDefine VALUES ('" + locale + "')");
		}
	}

	/// <summary>Writes both settings files as the settings window saves them.</summary>
	static class Settings
	{
		public static string Folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) + "/UFIDASPUS/csc/";

		public static void Write(string server, string user, string password, string accounts, string version, string setupPath)
		{
			Directory.CreateDirectory(Folder);
			File.WriteAllText(Folder + "SpusConfig.xml", "<configuration><csc><updatesetting updatedatabase=\"y\"><dbauthinfo dbserver=\"" + server
				+ "\" database=\"" + accounts + "\" authmethod=\"0\" username=\"" + user + "\" userpwd=\"" + password + "\" /></updatesetting></csc></configuration>");
			File.WriteAllText(Folder + "SpusCscInfo.xml", "<userinfotoken><selsaro name=\"u8\"><setupinfo minorversion=\"" + version
				+ "\" setuppath=\"" + setupPath + "\" /></selsaro></userinfotoken>");
		}

		public static void Delete()
		{
			if (Directory.Exists(Folder))
				Directory.Delete(Folder, true);
		}
	}

	/// <summary>
	/// Closes the modal windows the program opens on this thread: message boxes are recorded and
	/// closed; the log window is activated, and closed once the run has shown its last message;
	/// any other modal form goes to the handler given at each tick, or without one is closed.
	/// </summary>
	class Modals : IDisposable
	{
		public List<string> Messages = new List<string>();
		public List<string> Forms = new List<string>();
		private Timer timer = new Timer();
		private Action<Form> onForm;
		private bool inHandler;
		private List<Form> activated = new List<Form>();

		public Modals(Action<Form> onForm = null)
		{
			this.onForm = onForm;
			timer.Interval = 100;
			timer.Tick += Tick;
			timer.Start();
		}

		private void Tick(object sender, EventArgs e)
		{
			foreach (Form form in new List<Form>(EnumerateForms()))
			{
				FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				if (text != null)
				{
					Messages.Add((string)text.GetValue(form));
					form.Close();
				}
				else if (form.Modal && !inHandler)
				{
					if (!Forms.Contains(form.GetType().Name))
						Forms.Add(form.GetType().Name);
					// Posted, so that the message boxes the handler's clicks open are closed by the
					// next ticks (a timer does not tick while its own handler runs).
					inHandler = true;
					Form target = form;
					form.BeginInvoke((MethodInvoker)delegate
					{
						try
						{
							Handle(target);
						}
						finally
						{
							inHandler = false;
						}
					});
				}
			}
		}

		private void Handle(Form form)
		{
			if (!(form is MainForm))
			{
				if (onForm != null)
					onForm(form);
				else
					form.Close();
			}
			else if (Messages.Count > 0)
				form.Close();
			else if (!activated.Contains(form))
			{
				// Without a window manager nobody activates the log window, whose activation
				// starts the upgrade; a user's click does that.
				activated.Add(form);
				typeof(Form).GetMethod("OnActivated", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { EventArgs.Empty });
			}
		}

		private IEnumerable<Form> EnumerateForms()
		{
			foreach (Form form in Application.OpenForms)
				yield return form;
		}

		public void Dispose()
		{
			timer.Stop();
			timer.Dispose();
		}
	}
}
