using System;
using System.Collections.Generic;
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

		/// <summary>Removes every registry key the tests may have made.</summary>
		public static void ClearRegistry()
		{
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
	/// closed; any other form goes to the handler given.
	/// </summary>
	class Modals : IDisposable
	{
		public List<string> Messages = new List<string>();
		public List<string> Forms = new List<string>();
		private Timer timer = new Timer();
		private Action<Form> onForm;
		private List<Form> seen = new List<Form>();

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
				else if (form.Modal && !seen.Contains(form))
				{
					seen.Add(form);
					Forms.Add(form.GetType().Name);
					if (onForm != null)
						onForm(form);
					else
						form.Close();
				}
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
