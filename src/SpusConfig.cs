/*
 * Loads the patch-upgrade settings from two XML files in a UFIDASPUS\csc folder under the common
 * program files directory, and serves them through read-only properties. The constructor reads
 * both files at once. From SpusConfig.xml it takes the upgrade switch, the server, the database
 * list and the login, and from SpusCscInfo.xml it takes the U8 version and the setup path. The two
 * connection-string properties are rebuilt from these fields on every read and end with the
 * catalog key, so a caller appends one entry of UFDataList. The constructor throws when a file or
 * an expected element is absent, so ConfigFilesExists or CreateConfigFiles has to come first.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace DBEnginSys
{
	/// <summary>
	/// 补丁升级配置：读取 ConfigForm 保存的 SpusConfig.xml 和 SpusCscInfo.xml
	/// </summary>
	public class SpusConfig
	{
		#region 成员变量
		private static string ConfigPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) + @"\UFIDASPUS\csc\";
		private static string SpusConfigFile = ConfigPath + "SpusConfig.xml";
		private static string SpusCscInfoFile = ConfigPath + "SpusCscInfo.xml";

		private bool autoUpgrade = false;
		private string serverName = "";
		private ArrayList ufDataList = new ArrayList();
		private bool windowsAuth = false;
		private string userName = "";
		private string password = "";
		private string u8Version = "";
		private string setupPath = "";

		public bool AutoUpgrade
		{
			get { return autoUpgrade; }
		}

		public string ServerName
		{
			get { return serverName; }
		}

		public ArrayList UFDataList
		{
			get { return ufDataList; }
		}

		public bool WindowsAuth
		{
			get { return windowsAuth; }
		}

		public string UserName
		{
			get { return userName; }
		}

		public string Password
		{
			get { return password; }
		}

		public string U8Version
		{
			get { return u8Version; }
		}

		/// <summary>
		/// 安装路径
		/// </summary>
		public string SetupPath
		{
			get { return setupPath; }
		}

		/// <summary>
		/// SqlClient连接串,以"initial catalog="结尾,使用时追加数据库名
		/// </summary>
		public string SqlClientConnectionStr
		{
			get
			{
				if (windowsAuth)
					return "data source=" + serverName + ";Current Language=Simplified Chinese;integrated security=SSPI;initial catalog=";
				// Each credential is wrapped in double quotes with its inner quotes doubled, so a
				// password such as a"b;c is written as "a""b;c" and its semicolon cannot end the
				// value early.
				return "data source=" + serverName + ";Current Language=Simplified Chinese;user id=\"" + userName.Replace("\"","\"\"") + "\";password=\"" + password.Replace("\"","\"\"") + "\";initial catalog=";
			}
		}

		/// <summary>
		/// ADO(OLE DB)连接串,以"Initial Catalog="结尾,使用时追加数据库名
		/// </summary>
		public string AdoConnectionStr
		{
			get
			{
				if (windowsAuth)
					return "Provider=SQLOLEDB;Data Source=" + serverName + ";Integrated Security=SSPI;Initial Catalog=";
				return "Provider=SQLOLEDB;Data Source=" + serverName + ";User ID=\"" + userName.Replace("\"","\"\"") + "\";Password=\"" + password.Replace("\"","\"\"") + "\";Initial Catalog=";
			}
		}
		#endregion

		#region 构造方法
		public SpusConfig()
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(SpusConfigFile);
			// SelectSingleNode gives null for a missing element, and the GetAttribute calls that
			// follow then throw a NullReferenceException; a missing attribute only reads as an
			// empty string.
			XmlElement updateSetting = (XmlElement)doc.DocumentElement.SelectSingleNode("/configuration/csc/updatesetting");
			XmlElement dbInfo = (XmlElement)doc.DocumentElement.SelectSingleNode("/configuration/csc/updatesetting/dbauthinfo");
			autoUpgrade = updateSetting.GetAttribute("updatedatabase").Trim().ToLower() == "y";
			serverName = dbInfo.GetAttribute("dbserver").Trim();
			// The attribute holds names separated by '|', and blank parts are skipped, so " a|
			// |b|" gives the two entries a and b.
			foreach (string db in dbInfo.GetAttribute("database").Split('|'))
			{
				if (db.Trim() != "")
					ufDataList.Add(db.Trim());
			}
			windowsAuth = dbInfo.GetAttribute("authmethod").Trim() == "1";
			userName = dbInfo.GetAttribute("username").Trim();
			password = dbInfo.GetAttribute("userpwd");
			try
			{
				// The stored value is taken as Base64 of a DPAPI blob protected for the current
				// Windows user. If it is not valid Base64 or cannot be unprotected, for example
				// under another account, the exception is swallowed and the raw attribute text
				// stays as the password.
				password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(password), null, DataProtectionScope.CurrentUser));
			}
			catch
			{
				//旧版本保存的明文密码原样使用
			}

			doc = new XmlDocument();
			doc.Load(SpusCscInfoFile);
			XmlElement setupInfo = (XmlElement)doc.DocumentElement.SelectSingleNode("/userinfotoken/selsaro[@name='u8']/setupinfo");
			u8Version = setupInfo.GetAttribute("minorversion").Trim();
			setupPath = setupInfo.GetAttribute("setuppath").Trim();
		}
		#endregion

		#region 公共方法
		/// <summary>
		/// 两个配置文件是否都存在
		/// </summary>
		public static bool ConfigFilesExists()
		{
			return File.Exists(SpusConfigFile) && File.Exists(SpusCscInfoFile);
		}

		/// <summary>
		/// 创建缺少的配置文件,已有的文件保持不变
		/// </summary>
		public static void CreateConfigFiles()
		{
			Directory.CreateDirectory(ConfigPath);
			if (!File.Exists(SpusConfigFile))
			{
				XmlDocument doc = new XmlDocument();
				// The skeleton holds exactly the elements the constructor selects but no
				// attributes, so a constructor run right after it gives false flags, empty strings
				// and an empty database list.
				doc.LoadXml("<configuration><csc><updatesetting><dbauthinfo /></updatesetting></csc></configuration>");
				doc.Save(SpusConfigFile);
			}
			if (!File.Exists(SpusCscInfoFile))
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml("<userinfotoken><selsaro name=\"u8\"><setupinfo /></selsaro></userinfotoken>");
				doc.Save(SpusCscInfoFile);
			}
		}
		#endregion
	}
}
