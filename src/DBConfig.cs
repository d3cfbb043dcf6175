/*
 * Builds the ordered list of databases to upgrade and the files each one must run. GetConfig
 * derives scriptPath from SetupPath and asks GetConfigFiles for the config XML names. For a single
 * question ID that is one exact file; for "all" it is every valid config*.xml, sorted, with
 * config.xml placed first. Each XML file's child elements are routed by name into the matching
 * Database object's SqlFiles, and CreateDatabase then lays out DatabaseList in a fixed order.
 * SetupPath, UFDataList and SpusConfig must be set before GetConfig is called.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Xml;
using System.IO;

namespace DBEnginSys
{
	/// <summary>
	/// DBConfig 的摘要说明。
	/// </summary>
	public class DBConfig
	{
		#region 成员变量

		/// <summary>
		/// Set only by GetConfig to SetupPath + "\Admin\UFDBTMP\"; GetConfigFiles, AddFiles and the
		/// existence checks all prefix names with it, so those calls must come after GetConfig has
		/// run.
		/// </summary>
		private	string setupPath="";
		private  string scriptPath="";

		/// <summary>
		/// U8安装路径
		/// </summary>
		public string SetupPath
		{
			get { return setupPath; }
			set { setupPath = value; }
		}

		/// <summary>
		/// Each entry is a database name: "ufsystem" is skipped, a "[pdm]" prefix names a custom
		/// PDM database, and any other entry must have a three-character account id at index 7.
		/// </summary>
		private ArrayList ufDataList;
		private ArrayList databaseList;

		public System.Collections.ArrayList UFDataList
		{
			get { return ufDataList; }
			set { ufDataList = value; }
		}

		public System.Collections.ArrayList DatabaseList
		{
			get { return databaseList; }
		}


		//数据库名
		private const string systemDBName="UFSystem";
		private const string workflowDBName="u8workflow";
		private const string momDBName ="UFMOM";
		private const string ufReportDBName ="UFReport";
		private const string ufPortalDBName ="UFPortal";
		private const string utuDBName ="UTU";
		private const string pdmDBName ="";

		//数据库操作，每个数据库名可能有多个对应文件
		private Database ufsystem=new Database();
		/// <summary>
		/// ufdata and ufmeta get no DBName in InitDatabase; they collect files and are handed to
		/// new Database(...) once per account database in CreateDatabase.
		/// </summary>
		private Database ufdata=new Database();
		private Database ufmeta=new Database();
		private Database u8workflow=new Database();
		private Database ufmom=new Database();
		private Database ufreport=new Database();
		private Database ufportal=new Database();
		private Database utu=new Database();
		private Database pdm=new Database();

		//问题号
		private string questionID="";
		/// <summary>
		/// Holds bare file names, not paths; filled by GetConfig.
		/// </summary>
		private ArrayList _configFiles;

		public SpusConfig SpusConfig;

		public ArrayList ConfigFiles
		{
			get{return this._configFiles;}
		}
		#endregion
		
		#region 构造方法
		public DBConfig(string questionid)
		{
			// Trimmed and lowercased so the "all" test and the file-name matches ignore case and
			// spaces; a null argument throws here.
			questionID=questionid.Trim().ToLower();
			InitDatabase();
		}

		private void InitDatabase()
		{
			ufsystem.DBName=systemDBName;
			u8workflow.DBName=workflowDBName;
			ufmom.DBName=momDBName;
			ufreport.DBName=ufReportDBName;
			ufportal.DBName=ufPortalDBName;
			utu.DBName=utuDBName;
			pdm.DBName=pdmDBName;
		}
		#endregion

		#region 公共方法
		/// <summary>
		/// 获得所有应该升级的文件,按照SQL升级文件和DLL升级文件排序.
		/// </summary>
		public void GetConfig()
		{
			string configFile="";
			scriptPath=setupPath  +"\\Admin\\UFDBTMP\\";
			try
			{
				_configFiles=GetConfigFiles();
				Common.WriteServieLog("当前问题号为:" + questionID + " 配置文件数量为:" + _configFiles.Count.ToString());
				for (int i=0;i<_configFiles.Count;i++)
				{
					configFile=scriptPath+_configFiles[i].ToString();
					// Every config file adds to the same Database objects, so each database's file
					// list grows in config-file order.
					this.AddFileToArrayList(configFile);
				}
				this.CreateDatabase();
			}
			catch(Exception err)
			{
				throw(err);
			}
		}

		private void AddFileToArrayList(string file)
		{
			XmlDocument doc=new XmlDocument();
			doc.Load(file);
			foreach(XmlNode child in doc.DocumentElement.ChildNodes )
			{
				// Element names are compared in lowercase and unknown names are ignored. The
				// "...dll" variants feed the same Database as their plain name but with bDll true,
				// so their entries are stored as written, with no path prefix and no existence
				// check.
				switch(child.Name.ToLower())
				{
					case "ufsystem":
						this.AddFiles(child,ref this.ufsystem,false);
						break;
					case "ufdata":
						this.AddFiles(child,ref this.ufdata,false);
						break;
					case "ufmeta":
						this.AddFiles(child,ref this.ufmeta,false);
						break;
					case workflowDBName:
						this.AddFiles(child,ref this.u8workflow,false);
						break;
					case "ufmom":
						this.AddFiles(child,ref this.ufmom,false);
						break;
					case "ufreport":
						this.AddFiles(child,ref this.ufreport,false);
						break;
					case "ufportal":
						this.AddFiles(child,ref this.ufportal,false);
						break;
					case "utu":
						this.AddFiles(child,ref this.utu,false);
						break;
					case "pdm":
						this.AddFiles(child,ref this.pdm,false);
						break;
					case "ufdatadll":
						this.AddFiles(child,ref this.ufdata,true);
						break;
					case "ufsystemdll":
						this.AddFiles(child,ref this.ufsystem,true);
						break;
					case "ufmetadll":
						this.AddFiles(child,ref this.ufmeta,true);
						break;
					case "u8workflowdll":
						this.AddFiles(child,ref this.u8workflow,true);
						break;
					case "ufmomdll":
						this.AddFiles(child,ref this.ufmom,true);
						break;
					case "ufreportdll":
						this.AddFiles(child,ref this.ufreport,true);
						break;
					case "ufportaldll":
						this.AddFiles(child,ref this.ufportal,true);
						break;
					case "utudll":
						this.AddFiles(child,ref this.utu,true);
						break;
					case "pdmdll":
						this.AddFiles(child,ref this.pdm,true);
						break;
				}
			}
		}

		//将升级文件加入数据库,一定要保证顺序不可动.
		private void CreateDatabase()
		{
			//数据库之间的升级顺序不可变
			bool bcustompdm=false;
			string pdmname="";
			// Rebuilt on each call, with ufsystem always first.
			this.databaseList =new ArrayList();
			this.databaseList.Add(ufsystem);

			//避免UFMETA重复升级
			ArrayList addedUfmeta=new ArrayList();
			string accId="";
			string ufmetaName="";

			foreach (string db in this.ufDataList)
			{
				if (db.ToLower() =="ufsystem")
					//需要单独升级的UFSystem已经升级,跳过该账套信息的升级
					continue;
				else if (db.ToLower().StartsWith ("[pdm]"))
				{
					// The prefix test is case-insensitive, but the name keeps its original case,
					// e.g. "[PDM]MyPdm" gives "MyPdm"; if there are several such entries, the last
					// one wins.
					pdmname=db.Substring ("[pdm]".Length );
					bcustompdm=true;
					continue;
				}

				//保证账套之间的升级顺序
				Database accountDB=new Database(ufdata);
				accountDB.DBName=db;
				this.databaseList.Add(accountDB);
				// For "UFDATA_001_X" this takes "001" and gives "ufmeta_001". A name shorter than
				// 10 characters throws ArgumentOutOfRangeException.
				accId=db.Substring(7,3);
				ufmetaName="ufmeta_" + accId;
				// The ufmeta database of an account is added once, right after the first data
				// database with that id; a later database with the same id adds no second ufmeta.
				if (addedUfmeta.Contains(ufmetaName) == false)
				{
					Database ufmetaDB=new Database(this.ufmeta);
					ufmetaDB.DBName = ufmetaName;
					this.databaseList.Add(ufmetaDB);
					addedUfmeta.Add(ufmetaName);
				}
			}
			this.databaseList.Add(this.u8workflow);
			this.databaseList.Add(this.ufmom);
			//针对财务云专属,暂时用ufomm在前,ufreport在后,防止ufreport_tu被删除
			this.databaseList.Add(this.ufreport);
			this.databaseList.Add(this.ufportal);
			this.databaseList.Add(this.utu);
			// A custom PDM entry replaces the whole list with that one database, and GetPDMDBName
			// is not queried.
			if (bcustompdm == true)
			{
				//如果清空之前和以后的数据库服务器是临时配置的.以后不再需要.
				databaseList =new ArrayList();

				pdm.DBName =pdmname;
				this.databaseList.Add(pdm);

				return;
			}
			//判断PDM数据库是否存在
			pdmname=DBAccess.GetPDMDBName(this.SpusConfig.SqlClientConnectionStr);
			if (pdmname!="" )
			{
				pdm.DBName =pdmname;
				this.databaseList.Add(pdm);
			}
		}


		/// <summary>
		/// Only element children count, and each one's InnerText is a file name. SQL names get
		/// scriptPath prepended and are kept only when FileISNeed accepts them.
		/// </summary>
		private void AddFiles(XmlNode node,ref Database database ,bool bDll)
		{
			foreach(XmlNode child in node.ChildNodes)
			{
				if (child.NodeType==XmlNodeType.Element)
				{
					if (bDll)
					{
						database.SqlFiles.Add(child.InnerText);
					}
					else
					{
						if (FileISNeed(scriptPath+child.InnerText))
							database.SqlFiles.Add(scriptPath+child.InnerText);
					}
				}
			}
		}

		//判断文件是否存在,如果.__new.sql,则不需要升级
		private bool FileISNeed(string fileName)
		{
			if (!File.Exists(fileName))
				return false;
			// Compares the full path in lowercase with ".sql" removed, so "X:\dir\A__NEW.SQL"
			// becomes "x:\dir\a__new" and is skipped.
			if (fileName.Trim().ToLower().Replace(".sql","").EndsWith("__new"))
				return false;
			return true;
		}

		#endregion

		#region PRIVATE

		/// <summary>
		/// Selects one dash-separated segment of a config file name for GetNamePart.
		/// </summary>
		private enum FilePart
		{
			Number,
			CreateDate,
			QuestionID
		}

		/// <summary>
		/// 获取配置文件
		/// </summary>
		/// <returns></returns>
		public ArrayList GetConfigFiles()
		{
			try
			{
				ArrayList retArr = new ArrayList();
				// A specific question uses only the exact name "config-<id>.xml", without
				// CheckConfigName, so that file need not follow the four-segment pattern.
				if (this.questionID != "all")
				{
					if (File.Exists(this.scriptPath + @"config-" + questionID + ".xml"))
						retArr.Add(@"config-" + questionID + ".xml");
				}
				else
				{
					// A missing scriptPath makes Directory.GetFiles throw; the catch below rewraps
					// it, keeping only the message.
					ArrayList arr=new ArrayList(Directory.GetFiles(this.scriptPath,@"config*.xml"));

					string fileName = "";
					for (int i = 0;i<arr.Count;i++)
					{
						fileName = Path.GetFileName(arr[i].ToString());
						if (CheckConfigName(fileName))
						{
							retArr.Add(fileName);
						}
					}
					this.OrderConfig(ref retArr);
					// Inserted after sorting, so config.xml always comes first. It is not listed
					// twice, because CheckConfigName rejects it (splitting on '-' gives one
					// segment).
					if (File.Exists(this.scriptPath + "config.xml"))
						retArr.Insert(0, "config.xml");
				}
				return retArr;
			}
			catch (Exception Ex)
			{
				throw new Exception("获取Config文件错误:"+Ex.Message );
			}
		}

		/// <summary>
		/// Exchange sort by the integer Number segment, so "config-2-..." comes before
		/// "config-10-...". Equal numbers are ordered by a string compare of the CreateDate
		/// segment. Names that passed CheckConfigName always parse.
		/// </summary>
		private void OrderConfig(ref ArrayList arr)
		{
			string tmp = "";
			try
			{
				//config-1-2000-121-054210330.xml
				for (int i =0;i<=arr.Count-1;i++)
				{
					for (int j = i + 1;j<=arr.Count -1;j++)
					{
						if (int.Parse(GetNamePart(arr[j].ToString(),FilePart.Number))<int.Parse(GetNamePart(arr[i].ToString(),FilePart.Number)))
						{
							tmp = arr[i].ToString();
							arr[i] = arr[j];
							arr[j] = tmp;
						}
						else if (int.Parse(GetNamePart(arr[j].ToString(),FilePart.Number))==int.Parse(GetNamePart(arr[i].ToString(),FilePart.Number)))
						{
							if (string.Compare(GetNamePart(arr[j].ToString(),FilePart.CreateDate),GetNamePart(arr[i].ToString(),FilePart.CreateDate))<0)
							{
								tmp = arr[i].ToString();
								arr[i] = arr[j];
								arr[j] = tmp;
							}
						}
					}
				}
			}
			catch (Exception Ex)
			{
				throw new Exception("排序Config出现错误:"+Ex.Message );
			}
		}

		/// <summary>
		/// For "config-3-abc-Q-17.xml", Number is "3", CreateDate is "abc", and QuestionID is
		/// "Q-17", because everything after the third dash is kept. Fewer than three segments
		/// throws IndexOutOfRangeException.
		/// </summary>
		private string GetNamePart(string fileName,FilePart fPart)
		{
			string[] arr = fileName.Split('-');
			if (fPart == FilePart.Number)//文件序号部分
			{
				return arr[1];
			}
			else if (fPart == FilePart.CreateDate)//创建日期部分
			{
				return arr[2];
			}
			else if (fPart == FilePart.QuestionID)//问题号部分
			{
				return fileName.Replace(arr[0]+"-"+arr[1]+"-"+arr[2]+"-","").Replace(".xml","");
			}
			else
			{
				throw new Exception("截取文件名无效");
			}
		}

		/// <summary>
		/// 检查XML文件名是否有效.
		/// </summary>
		/// <param name="fileName">*.xml</param>
		/// <returns></returns>
		private bool CheckConfigName(string fileName)
		{
			// A name is valid only if it starts with "config", ends with ".xml", has at least four
			// dash segments, and has a non-negative integer second segment. A non-numeric segment
			// throws and is caught, returning false.
			string[] arr = fileName.ToLower().Split('-');

			try
			{
				
				if (!fileName.ToLower().Trim().StartsWith("config"))
				{
					return false;
				}
				else if (!fileName.ToLower().Trim().EndsWith(".xml"))
				{
					return false;
				}
				else if (arr.Length <4)
				{
					return false;
				}
				else if (int.Parse(arr[1])<0)
				{
					return false;
				}

				//指定问题号时,只升级问题号相同的配置文件.
				if (questionID != "all" && questionID.ToLower() != GetNamePart(fileName,FilePart.QuestionID).ToLower())
				{
					return false;
				}
				return true;
			}
			catch
			{
				return false;
			}
		}
		#endregion


	}
}
