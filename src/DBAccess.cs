/*
 * Runs a batch database upgrade. For each database in a configured list it runs patch script files
 * and COM upgrade components against SQL Server, then records the applied patch numbers in a
 * UA_PatchList table. ExcuteSqlFile must be called first: it copies connection prefixes, the
 * version string and the setup path from SpusConfig into fields that every later step reads.
 * Before a database is touched, version, language and plugin checks decide whether it is upgraded
 * and which scripts run. Each .sql file is cut at GO lines and runs in its own transaction.
 * Progress is reported through the ProcessMsg event. Static helpers cover connection testing and
 * simple queries.
 */
using System;
using System.Collections;
using System.Xml;
using System.Data.SqlClient;
using UFSoft.U8.Framework;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Data;
using Microsoft.Win32;
using System.Diagnostics;
namespace DBEnginSys
{
	//SQL文件变化处理类
	public class DBAccess
	{
		/// <summary>
		/// Running count of .sql scripts started in this run, passed to ProcessMsg as the progress
		/// position. It is never reset, so a second run on the same instance continues from the
		/// previous total.
		/// </summary>
		private int _scriptIndex;

		//数据库信息
		private string sqlClientConnectionStr="";
		//odbc连接串
		private string adoConnectionStr="";
		//U8版本
		private string u8Version="";
		//客户端数据结构解析
		private ITransSqlScript u8trans = new TransSqlScript();

		/// <summary>
		/// Set by ExcuteSqlFile; its ConfigFiles list supplies the patch numbers written to
		/// UA_PatchList and the hotfix check in ValidExpeVersion.
		/// </summary>
		DBConfig _dbConfig;
		SpusConfig _spusConfig;
		/// <summary>
		/// Created only when progress display is requested; otherwise null, and message boxes then
		/// open without an owner window.
		/// </summary>
		private Progress progress;
		//u8安装路径
		private string u8Path = "";

		public DBAccess()
		{
		}
		/// <summary>
		/// Public entry point. It must fill the connection prefixes, u8Version and u8Path before
		/// anything else runs, because BeforVersion, GetExecSql and every connection built later
		/// read those fields.
		/// </summary>
		public void ExcuteSqlFile(DBConfig dbConfig,SpusConfig spusConfig,bool showProgress) 
		{ 
			_dbConfig = dbConfig;
			_spusConfig = spusConfig;
			u8Version=spusConfig.U8Version;
			sqlClientConnectionStr=spusConfig.SqlClientConnectionStr;
			adoConnectionStr=spusConfig.AdoConnectionStr;
			u8Path=spusConfig.SetupPath;
			try
			{
				ExcuteSqlFile(dbConfig.DatabaseList,showProgress);
			}
			catch(System.Exception ex)
			{
				throw ex;
			}
		}
		
		//执行数据库列表中所有账套的sql文件
		private void ExcuteSqlFile(ArrayList databaseList,bool showProgress)
		{
			try
			{
				string connectionStr="";
				string odbcStr="";
				ClearTempData();

				if(showProgress)
				{
					progress=new Progress(this,GetScriptCount(databaseList));
					progress.Show();
				}

				foreach(Database database in databaseList)
				{
					if(database.SqlFiles.Count>0 || database.ComList.Count>0)
					{
						Common.WriteServieLog("开始升级数据库 "+ database.DBName);
					}
					// The prefixes must end with a catalog key, because the database name is
					// simply appended; GetDBName later reads it back from the result.
					connectionStr=sqlClientConnectionStr + database.DBName;
					odbcStr=adoConnectionStr + database.DBName;
					ExecuteOneDBSql(database.SqlFiles,connectionStr,odbcStr);
					SavePatchFlagToDB(database);
					if(database.SqlFiles.Count>0)
					{	
						Common.WriteServieLog("结束升级数据库 "+ database.DBName);
					}
				}
				if(progress!=null)
					progress.Dispose(); 
			}
			catch(System.Exception ex)
			{
				throw ex;
			}
			finally
			{
				if(progress!=null)
					progress.Dispose(); 
			}
		}

		//执行单个数据库的sql文件
		private void ExecuteOneDBSql(ArrayList sqlFiles,string conStr,string odbcStr)
		{
			// With no files to run, the database is not opened and no version check is made.
			if(sqlFiles.Count==0)
				return;

			SqlConnection conn=new SqlConnection();
			conn.ConnectionString=conStr;
			conn.Open();

			string dbName=GetDBName(conStr);
			
			SqlTransaction trans=null;

			try
			{
				// Both lists are loaded once per database, before any file runs, and are reused
				// for every file's match check.
				ArrayList dbLanguages=GetDBLanguages(conn,dbName);
				ArrayList dbPlugins=GetDBPlugins(conn,dbName);

				string msg="";
				// A failed version check stops this database and, through the rethrow, every
				// database after it in the list.
				if(!ValidVersion(dbName, conn, ref msg))
				{
					if(progress!=null)
						MessageBox.Show(progress, msg , "版本检查不通过", MessageBoxButtons.OK, MessageBoxIcon.Error );
					else
						MessageBox.Show(msg, "版本检查不通过", MessageBoxButtons.OK, MessageBoxIcon.Error );
					throw new Exception("版本检查不通过," + msg);
				}

				foreach(string fileName in sqlFiles)
				{

					//不是sql文件同com文件统一处理
					if(!fileName.ToLower().EndsWith(".sql"))
					{
						// Any entry without a .sql ending is treated as a COM ProgID and runs
						// through ADODB with the ODBC-style string, not the SqlClient connection.
						ExcuteCom(dbName,fileName,odbcStr);
						continue;
					}

					// Scripts that fail the language or plugin filter are skipped silently: they
					// do not advance _scriptIndex and raise no event.
					if(LanguageMatch(dbName, fileName, dbLanguages) 
						&& PluginMatch(dbName, fileName, dbPlugins))
						ExcuteSingleSql(fileName,conn, trans);
				}
			}
			catch(System.Exception ex)
			{
				// Every failure is wrapped with the same upgrade-failed text, so callers see one
				// message shape whether the version check, a script or a COM component failed.
				throw new Exception("数据库升级出现错误！" + ex.Message + "\n数据库升级失败。");
			}
			finally
			{
				conn.Close();
				conn.Dispose();
			}
		}

		/// <summary>
		/// Wraps a single component name in a list so it shares the loop and error handling of the
		/// list overload.
		/// </summary>
		private void ExcuteCom(string dbName, string comName, string strAdoCnn)
		{
			ArrayList comList=new ArrayList();
			comList.Add(comName);

			try
			{
				ExcuteCom(dbName,comList,strAdoCnn);
			}
			catch(System.Exception ex)
			{
				throw ex;
			}

		}
		
		/// <summary>
		/// Late-binds each ProgID through Microsoft.VisualBasic CreateObject and CallByName, so no
		/// compile-time reference to the components is needed. An empty database name or an empty
		/// list does nothing. Blank names are skipped.
		/// </summary>
		private void ExcuteCom(string dbName,ArrayList comList,string strAdoCnn)
		{
			if(dbName=="" || comList.Count==0)
				return;

			foreach(string comName in comList)
			{
				if(comName.Trim()=="")
					continue;

				object objConn=null;
				try
				{	
					// Each component gets its own ADODB connection with long timeouts, is handed
					// that connection through its UpUfdate method, and the connection is then
					// closed; on an error an open connection is closed before the error is passed on.
					objConn=Microsoft.VisualBasic.Interaction.CreateObject("ADODB.Connection","");
					Microsoft.VisualBasic.Interaction.CallByName(objConn,"ConnectionTimeout",Microsoft.VisualBasic.CallType.Let,new Object[]{999});
					Microsoft.VisualBasic.Interaction.CallByName(objConn,"CommandTimeout",Microsoft.VisualBasic.CallType.Let,new Object[]{999});
				    Microsoft.VisualBasic.Interaction.CallByName(objConn,"Open",Microsoft.VisualBasic.CallType.Method,new Object[]{strAdoCnn,null,null,0});
					object objCom=Microsoft.VisualBasic.Interaction.CreateObject(comName,"");
					Microsoft.VisualBasic.Interaction.CallByName(objCom,"UpUfdate",Microsoft.VisualBasic.CallType.Method,new Object[]{objConn});
					Microsoft.VisualBasic.Interaction.CallByName(objConn,"Close",Microsoft.VisualBasic.CallType.Method,new Object[]{});

					Common.WriteServieLog(comName + " 执行成功");
					// Passes -1 as the count, so component steps are reported without moving the
					// script index.
					OnProcessEvent("  " + comName + "\r\n" ,comName,-1);
				}
				catch(System.Exception ex)
				{
					// In ADO a State of 1 means open; only then is the connection closed before
					// the error is rethrown, which stops every remaining component.
					if(objConn!=null && Convert.ToInt32(Microsoft.VisualBasic.Interaction.CallByName(objConn,"State",Microsoft.VisualBasic.CallType.Get))==1)
						Microsoft.VisualBasic.Interaction.CallByName(objConn,"Close",Microsoft.VisualBasic.CallType.Method,new Object[]{});
					throw new Exception("升级" + comName + "错误:" + ex.Message + "\n数据库升级已取消。");
				}
			}
		}
		
				#region 以下为执行sql脚本文件

		/// <summary>
		/// Runs one script file in a transaction of its own. Lines are collected until a GO line,
		/// then the batch passes through GetExecSql and runs. Commit happens only after the last
		/// batch, so any failing batch rolls back the whole file. For example, a file "a; GO; b"
		/// runs "a" and then "b", and an error in "b" also undoes "a". The trans argument is always
		/// replaced with a new transaction here.
		/// </summary>
		private void ExcuteSingleSql(string filename,SqlConnection conn,SqlTransaction trans)
		{
			_scriptIndex++;
			string shortFileName=filename.Substring(filename.LastIndexOf("\\")+1);

			OnProcessEvent("  " + shortFileName + "\r\n" ,shortFileName,_scriptIndex);

			StringBuilder stb =new StringBuilder();
			string execSql="";
			SqlCommand cmd=null;

			try
			{
				//字符串长度的修改导致.bat文件升级后有"?"，此处编码修改为默认
				using(StreamReader sr = new StreamReader(filename,Encoding.Default))
				{
					trans=conn.BeginTransaction();
					cmd=conn.CreateCommand();
					// 7200 seconds lets a single batch run for up to two hours.
					cmd.CommandTimeout = 7200;
					cmd.Transaction=trans;

					string sLine="";

					while((sLine=sr.ReadLine()) != null)
					{
						if(IsGo(sLine))
						{
							execSql=GetExecSql(stb.ToString());
							if(execSql.Trim()!="")
							{
								cmd.CommandText = execSql;
								cmd.ExecuteNonQuery();
							}
							execSql="";
							stb=new StringBuilder();
						}
						else
						{
							// Lines are rejoined with "\n" because ReadLine removes the line
							// endings; without them adjacent lines would merge into one token.
							stb.Append(sLine + "\n");
						}
					}

					// The text after the last GO, or the whole file when it has no GO, is run here
					// so that a file without a trailing GO still runs completely.
					execSql=GetExecSql(stb.ToString());
					if(execSql.Trim()!="")
					{
						cmd.CommandText = execSql;
						cmd.ExecuteNonQuery();
						execSql="";
						stb=new StringBuilder();
					}

					cmd.Dispose();

					trans.Commit();
				}
								
				Common.WriteServieLog(filename + "执行成功");
			}
			catch(System.Exception ex)
			{
				// The rollback is done on a best-effort basis; its own errors are swallowed so
				// that the original error, with the batch that failed, is what gets thrown.
				try
				{
					cmd.Dispose();
					trans.Rollback();
				}
				catch
				{}

				throw new Exception("运行脚本" + filename + "时出错，出错语句："
					+ stb.ToString() + "，错误信息：" + ex.Message);
			}
		}

		/// <summary>
		/// Records every config file of this run as a patch for one database, whether or not that
		/// database ran scripts. It works through the master connection and switches with USE.
		/// Every failure only raises a warning box and is swallowed, so a bookkeeping error never
		/// stops the upgrade loop.
		/// </summary>
		private void SavePatchFlagToDB(Database database)
		{
			SqlConnection cnn=new SqlConnection();
			SqlCommand cmd=null;

			try
			{
				cnn.ConnectionString=sqlClientConnectionStr+"master";
				cnn.Open();
				cmd=cnn.CreateCommand();
				cmd.CommandTimeout = 7200;
			}
			catch(System.Exception ex)
			{
				MessageBox.Show("记录升级日志时出现错误:\n" + ex.Message 
					+ "\n 数据库:" + database.DBName,"DBEnginSys"
					,MessageBoxButtons.OK,MessageBoxIcon.Warning);
					return;
			}

			try
			{
				//确认数据库名称与账套内数据库名称一致
				if(!DBExists(cnn,database.DBName))
					return;

				cmd.CommandText=" use " + QuoteName(database.DBName);
				cmd.ExecuteNonQuery();

				// The table is created only if missing, so this step can be repeated on every run.
				cmd.CommandText=CreatePatchListTableSql();
				cmd.ExecuteNonQuery();

				//提取更新sql并执行
				for(int i=0;i<_dbConfig.ConfigFiles.Count;i++)
				{
					cmd.CommandText=UpdatePatchListSql(_dbConfig.ConfigFiles[i].ToString());
					cmd.ExecuteNonQuery();
				}
			}
			catch(System.Exception ex)
			{
				MessageBox.Show("记录升级日志时出现错误:\n" + ex.Message 
					+ "\n数据库:" + database.DBName
					,"DBEnginSys",MessageBoxButtons.OK,MessageBoxIcon.Warning);
			}
			finally
			{
				if(cnn.State==ConnectionState.Open)
					cnn.Close();
				cnn.Dispose();
				cmd.Dispose();
			}
		}
		
		/// <summary>
		/// Creates UA_PatchList if absent. Because patchNumber is the primary key, each patch has
		/// exactly one row, and iIndex numbers the rows in insert order.
		/// </summary>
		private string CreatePatchListTableSql()
		{
			StringBuilder strSql=new StringBuilder();
		
			strSql.Append(" if not exists (select 1 from sysobjects where name='UA_PatchList' and xtype='u') \n");
			strSql.Append(" create table UA_PatchList						 		 	   \n");
			strSql.Append(" (						 								 		   \n");
			strSql.Append(" 	iIndex int identity(1,1),						 		 	   \n");
			strSql.Append(" 	patchNumber nvarchar(200) primary key,						   \n");
			strSql.Append(" 	firstExecutionDate datetime,								   \n");
			strSql.Append(" 	lastExecutionDate datetime									   \n");
			strSql.Append(" )										 						   ");

			return strSql.ToString();
		}
		/// <summary>
		/// Builds an upsert for one patch: an existing row only gets lastExecutionDate refreshed,
		/// so firstExecutionDate keeps the date the patch was first recorded. Single quotes are
		/// doubled so the number stays inside the N'' literal: "o'x" becomes N'o''x'.
		/// </summary>
		private string UpdatePatchListSql(string configFile)
		{
			string patchNumber=GetPatchNumber(configFile).Replace("'","''");
			StringBuilder strSql=new StringBuilder();
			
			strSql.Append(" if exists(select 1 from UA_PatchList where patchNumber=N'" + patchNumber + "')					     \n");
			strSql.Append(" 	update UA_PatchList set lastExecutionDate=getDate() where patchNumber=N'" + patchNumber + "'     \n");
			strSql.Append(" else																						     \n");
			strSql.Append(" 	insert into UA_PatchList (patchNumber,firstExecutionDate,lastExecutionDate) values(N'" + patchNumber + "',getDate(),getDate())  ");

			return strSql.ToString();
		}

		#endregion

	
		/// <summary>
		/// 检查数据库是否存在
		/// </summary>
		private bool DBExists(SqlConnection conn,string dbName)
		{
			string strSql = "select 1 from master..sysdatabases with (nolock) where name=@dbName";

			SqlCommand cmd=new SqlCommand(strSql,conn);
			cmd.CommandType = CommandType.Text;
			cmd.Parameters.AddWithValue("@dbName", dbName);

			SqlDataAdapter da=new SqlDataAdapter();
			DataSet ds=new DataSet();

			try
			{
				da.SelectCommand=cmd;
				da.Fill(ds);
				if(ds.Tables[0].Rows.Count>0)
					return true;
			}
			catch(System.Exception ex)
			{
				throw ex;
			}
			finally
			{
				ds.Dispose();
				cmd.Dispose();
			}

			return false;
		}

		/// <summary>
		/// 从配置文件的文件名中获取补丁的编号
		///  如：config-0001-140502-PATCH.Xml,则补丁编号为0001-140502-patch
		/// </summary>
		private string GetPatchNumber(string configFile)
		{
			// Lower-casing comes first, so the prefix and extension are matched in any case. For
			// example, "Patch.XML" has no prefix and becomes "patch". Replace removes ".xml"
			// wherever it appears, not only at the end.
			string patch=configFile.ToLower();
			if(patch.StartsWith("config-"))
			{
				patch=patch.Remove(0,"config-".Length);
			}
			patch=patch.Replace(".xml","");
			return patch;
		}

		//将脚本变换为可以执行的SQL语句
		private string GetExecSql(string sql)
		{
			//8.7之前的版本及基础库的sql语句直接执行
			if(BeforVersion(8.70F) || sql.Trim()=="")
				return sql;

			// For versions from 8.70 on, each non-empty batch is passed to the u8trans transformer
			// with the Admin\UFDBTMP folder under the setup path. Its output is run instead of the
			// original text, and a failed transform aborts the file.
			string bcpsql;
			string errorMessage;
			
			if(u8trans.RetrieveBCP(u8Path + "\\Admin\\UFDBTMP\\",ref sql,out bcpsql,out errorMessage))
				return bcpsql;
			else
				throw new Exception("解析脚本策略时错误，" + errorMessage);
		}

		//检查语言匹配
		public  bool LanguageMatch(string dbName,string fileName,ArrayList dbLanguages)
		{
			//非基础库
			if(!dbName.Trim().ToLower().StartsWith("ufdata_") || BeforVersion(8.70F))
			{
				// Only UFData_ databases from version 8.70 on are filtered by language; every
				// other database accepts every script.
				return true;
			}
			else
			{
				// The language code is the last underscore-separated part of the path after ".sql"
				// and "__up" are removed. For example, "...\gl_view_en__up.sql" becomes
				// "...\gl_view_en", giving "en". The code "nl" always passes.
				fileName=fileName.Trim().ToLower().Replace(".sql","");
				fileName=fileName.Trim().ToLower().Replace("__up","");
				string[] fileSet=fileName.Split("_".ToCharArray());
				string lang=fileSet[fileSet.Length-1].Trim();
				
				if(dbLanguages.Contains(lang) || lang=="nl")
					return true;
				else
					return false;
			}
			
				
			
		}
		//检查插件匹配
		public  bool PluginMatch(string dbName,string fileName,ArrayList dbPlugins)
		{
			//非UFDataYYYMMxx数据表
			fileName=fileName.ToLower();
			if(fileName.LastIndexOf("\\ufdbtmp\\")<=0)
			{
				return true;
			}
			fileName=fileName.Substring(fileName.LastIndexOf("\\ufdbtmp\\")+"\\ufdbtmp\\".Length);
			//去处开始的"\\"
			if(fileName.Substring(0,1)=="\\")
				fileName=fileName.Substring(1);

			//去处开始的"sql\\"
			if(fileName.Substring(0,4)=="sql\\")
				fileName=fileName.Substring(4);
			
			//只判断账套库和基础库中的脚本
			if(fileName.LastIndexOf("\\")<=0 ||  
				((!dbName.Trim().ToLower().StartsWith("ufdata_") && !dbName.Trim().ToLower().StartsWith("ufmeta_") ) || BeforVersion(8.9F)))
			{
				return true;
			}
			else
			{
				string pluginId=fileName.Substring(0,fileName.IndexOf("\\"));
				//匹配
				if(dbPlugins.Contains(pluginId))
					return true;
				else
					return false;
			}
		}

		///<summary>
		//检查版本匹配
		///</summary>
		private bool ValidVersion(string dbName, SqlConnection conn, ref string msg)
		{
			// Only UFData_ databases are checked: first the installed version against the database
			// version, then the hotfix prerequisite. The first failure fills msg and stops.
			if(!dbName.Trim().ToLower().StartsWith("ufdata_"))//不是年度账就不判断
				return true;

			if(!ValidU8Version(dbName, conn, ref msg))
				return false;

			if(!ValidExpeVersion(dbName, conn, ref msg))
				return false;

			return true;
		}

		/// <summary>
		/// 检查产品版本和账套版本是否匹配
		/// </summary>
		private bool ValidU8Version(string dbName, SqlConnection conn, ref string msg)
		{
			// Compares the default value of a registry key under HKEY_LOCAL_MACHINE with the
			// database's own version string, ignoring case and surrounding spaces. A missing key,
			// an empty value or an unreadable database version all count as a match.
			string exeVersion="";
			string dbVersion="";

			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Selsaro\WF\V8.700\Version");
			if (regKey == null)
				return true;

			exeVersion=Convert.ToString(regKey.GetValue(""));
			regKey.Close();
			
			dbVersion=GetDBVersion(conn);
			if(exeVersion=="" || dbVersion=="")
				return true;

			if(exeVersion.Trim().ToLower()==dbVersion.Trim().ToLower())
				return true;
			
			Trace.WriteLine(exeVersion.Trim().ToLower());

			//特殊账套处理，一个账套专门用来补丁升级出错脚本的历史修正
			//1500账套修正的脚本版本为15.000 需要升级上去
			if(dbVersion.Trim().ToLower()=="15.000")
				return true;
				
			msg="安装盘版本为" + exeVersion + "," + dbName +"库版本为" + dbVersion + ",版本不匹配,无法升级!";
			return false;
		}

		/// <summary>
		/// Only the five listed u8Version values need a prerequisite config file; every other
		/// version passes.
		/// </summary>
		private bool ValidExpeVersion(string dbName, SqlConnection conn, ref string msg)
		{
			string vaildPatchName="";

			switch(u8Version.Trim())
			{
				case "11.00":
					vaildPatchName="Config-0001-121220-HOTFIX.Xml";
					break;
				case "11.10":
					vaildPatchName="Config-0001-130831-HOTFIX.Xml";
					break;
				case "12.00":
					vaildPatchName="Config-0001-140915-HOTFIX.Xml";
					break;
				case "12.10":
					vaildPatchName="Config-0001-150715-HOTFIX.Xml";
					break;
				case "12.50":
					vaildPatchName="Config-0001-160730-HOTFIX.Xml";
					break;
				default:
					return true;
			}

			//是否是客户验证版本
			DataSet ds=new DataSet();
			SqlDataAdapter adapter=new SqlDataAdapter();
			try
			{
				// In SQL LIKE, the underscore in 'CustomizePortalCaption_%' matches any single
				// character. Any matching row marks the database as needing the hotfix.
				SqlCommand cmd=new SqlCommand("SELECT 1 FROM AccInformation WHERE cName LIKE 'CustomizePortalCaption_%'",conn);
				cmd.CommandType=CommandType.Text;
				adapter.SelectCommand=cmd;
				adapter.Fill(ds);

				//不是客户验证版本
				if(ds.Tables[0].Rows.Count==0)
					return true;
			}
			catch
			{
				//脚本或数据库异常的情况不做处理
				return true;
			}
			finally
			{
				ds.Dispose();
				adapter.Dispose();
			}

			//判断是否装了0001的对应patch
			foreach(object file in _dbConfig.ConfigFiles)
			{
				// The prerequisite counts as present only if its file name, compared without case,
				// is among this run's ConfigFiles, so it must be upgraded in the same run or the
				// check fails.
				if(file.ToString().ToLower()==vaildPatchName.ToLower())
					return true;
			}

			msg = dbName + "库为客户验证版账套,必须先升级客户验证大包,否则无法升级其他补丁!";
			return false;
		}

		/// <summary>
		/// 获取数据库版本
		/// </summary>
		private string GetDBVersion(SqlConnection conn)
		{
			// Reads the AccInformation row with cSysID 'AA' and cID '99'. No row or any query
			// error gives "", and callers treat "" as a pass.
			DataSet ds=new DataSet();
			SqlDataAdapter adapter=new SqlDataAdapter();
			
			try
			{
				SqlCommand cmd=new SqlCommand("SELECT cValue FROM AccInformation WHERE cSysID='AA' AND cID='99'",conn);
				cmd.CommandType=CommandType.Text;
				adapter.SelectCommand=cmd;
				adapter.Fill(ds);

				if(ds.Tables[0].Rows.Count==0)
					return "";
				else
					return ds.Tables[0].Rows[0][0].ToString();
			}
			catch
			{
				return "";
			}
			finally
			{
				ds.Dispose();
				adapter.Dispose();
			}
		}


		#region 获取数据库信息

		/// <summary>
		/// Returns lower-case two-letter codes taken from the last two characters of each localeID.
		/// For example, "zh-CN" gives "cn", and "en-US" gives "us", which is mapped to "en".
		/// Duplicates are dropped. An empty U8LangDefine table is an error, so a UFData_ database
		/// must define at least one language.
		/// </summary>
		public   ArrayList GetDBLanguages(SqlConnection cn,string dbName)
		{
			if(!dbName.Trim().ToLower().StartsWith("ufdata_") || BeforVersion(8.70F))
				return new ArrayList();

			ArrayList alLanguages=new ArrayList();
			DataSet ds=new DataSet();
			SqlDataAdapter adapter=new SqlDataAdapter();
			string local="";
			try
			{
				SqlCommand cmd=new SqlCommand("select localeID from U8LangDefine",cn);
				cmd.CommandType=CommandType.Text;
				adapter.SelectCommand=cmd;
				adapter.Fill(ds);

				if(ds.Tables[0].Rows.Count==0)
				{
					throw new Exception("语言信息为空");
				}
				foreach(DataRow row in ds.Tables[0].Rows)
				{
					local=row[0].ToString().Trim().ToLower();
					local=local.Substring(local.Length - 2,2);
					if (local == "us") 
					{
						local = "en";
					}
					if(!alLanguages.Contains(local))
						alLanguages.Add(local);
				}
				return alLanguages;
			}
			catch(System.Exception ex)
			{
				throw new Exception("获取年度账" + dbName + "语言信息出错，" + ex.Message);
			}
			finally
			{
				ds.Dispose();
				adapter.Dispose();
			}

		}

		
		/// <summary>
		/// For a UFData_ database, only its own AA_Plugins table is read. For UFMeta_, the
		/// 3-character account id after the 7-character prefix (for example "UFMeta_001" gives
		/// "001") finds every UFData_ year database of that account in UA_Period. Plugin ids from
		/// all of them are merged in lower case without duplicates.
		/// </summary>
		public  ArrayList GetDBPlugins(SqlConnection cn,string dbName)
		{
			//账套库和基础库中插件值
			if ( (!dbName.Trim().ToLower().StartsWith("ufdata_") && !dbName.Trim().ToLower().StartsWith("ufmeta_")) || BeforVersion(8.9F))
				return new ArrayList();
			
			ArrayList alPlugins=new ArrayList();
			ArrayList dblist=new ArrayList();
			DataSet ds=new DataSet();
			SqlDataAdapter adapter=new SqlDataAdapter();

			//判断是否为基础库
			string accId=dbName.Substring(7,3);

			try
			{
				SqlCommand cmd = new SqlCommand();
				if(dbName.Trim().ToLower().StartsWith("ufdata_"))
				{
					dblist.Add(dbName);
				}
				else
				{

					ds=new DataSet();
					adapter=new SqlDataAdapter();
					cmd=new SqlCommand("SELECT name FROM master..sysdatabases WHERE name IN " 
						+ "(SELECT DISTINCT 'UFData_'+cAcc_Id+'_'+CAST(iYear AS nvarchar(10)) FROM UFSystem..UA_Period WHERE cAcc_Id=@accId)",cn);
					cmd.Parameters.AddWithValue("@accId", accId);
					cmd.CommandType=CommandType.Text;
					adapter.SelectCommand=cmd;
					adapter.Fill(ds);

					foreach(DataRow aRow in ds.Tables[0].Rows)
					{
						if(!dblist.Contains(aRow[0].ToString().ToLower()))
							dblist.Add(aRow[0].ToString().ToLower());
					}
				}

				foreach(string aDB in dblist)
				{
					ds=new DataSet();
					adapter=new SqlDataAdapter();
					// OBJECT_ID returns null when a year database has no AA_Plugins table; the
					// ELSE branch then returns an empty result with the same column name.
					cmd=new SqlCommand("IF OBJECT_ID(@pluginTable) IS NOT NULL SELECT cPluginID FROM " + QuoteName(aDB) + "..AA_Plugins ELSE SELECT 1 AS cPluginID WHERE 1=2 " ,cn);	
					cmd.Parameters.AddWithValue("@pluginTable", QuoteName(aDB) + "..AA_Plugins");
					cmd.CommandType=CommandType.Text;

						adapter.SelectCommand=cmd;
						adapter.Fill(ds);

						foreach(DataRow row in ds.Tables[0].Rows)
					{
						if(!alPlugins.Contains(row[0].ToString().ToLower()))
							alPlugins.Add(row[0].ToString().ToLower());
					}	
				}
				
				return alPlugins;
			}
			catch(System.Exception ex)
			{
				throw new Exception("获取年度账" + dbName + "插件信息出错，" + ex.Message);
			}
			finally
			{
				ds.Dispose();
				adapter.Dispose();
			}

		}

		/// <summary>
		/// Compares the first four characters of the program and database versions. For example,
		/// "12.10" and "12.1x" both give "12.1" and match. Non-UFData_ databases and versions
		/// before 8.70 always match, and a missing version row throws.
		/// </summary>
		public bool MatchVersion(SqlConnection cn,string dbName,ref string strErr)
		{
			if(!dbName.Trim().ToLower().StartsWith("ufdata_") || BeforVersion(8.70F))
				return true;
			
			DataSet ds=new DataSet();
			SqlDataAdapter adapter=new SqlDataAdapter();
			string dbVersion="";
			try
			{
				SqlCommand cmd=new SqlCommand("select cValue from accinformation where cID = '99' and cSysID = 'AA'",cn);
				cmd.CommandType=CommandType.Text;
				adapter.SelectCommand=cmd;
				adapter.Fill(ds);

				if(ds.Tables[0].Rows.Count==0)
				{
					throw new Exception(dbName + "版本信息为空");
				}
				dbVersion=ds.Tables[0].Rows[0][0].ToString().Trim();
				if(u8Version.Substring(0,4).ToLower()==dbVersion.Substring(0,4).ToLower())
				{
					return true;
				}
				else
				{
					strErr="账套版本为："+dbVersion.Substring(0,4).ToLower()+"，程序版本为："+u8Version.Substring(0,4).ToLower();
					return false;
				}
			}
			catch(System.Exception ex)
			{
				throw new Exception("获取年度账" + dbName + "版本信息出错，" + ex.Message);
			}
			finally
			{
				ds.Dispose();
				adapter.Dispose();
			}

		}

		#endregion

		/// <summary>
		/// 判断系统版本是否早于指定版本
		/// </summary>
		private  bool BeforVersion(float bVer)
		{
			// A version starting with neither "8." nor "1" counts as older than any threshold.
			// Otherwise its first four characters are parsed: "12.10" gives 12.1, which is not
			// below 8.9, while "8.61" gives 8.61, which is below 8.70.
			if(!u8Version.Trim().StartsWith("8.") && !u8Version.Trim().StartsWith("1"))
				return true;
			if(float.Parse(u8Version.Substring(0,4))<bVer)
				return true;
			return false;
		}

		
		/// <summary>
		/// The total is the sum of SqlFiles and ComList sizes over all databases and sets the
		/// progress range. Scripts skipped by the filters are counted but raise no event.
		/// </summary>
		private int GetScriptCount(ArrayList databaseList)
		{
			int sCount=0;
			foreach(Database dBase in databaseList)
			{
				sCount=sCount + dBase.SqlFiles.Count;
				sCount=sCount + dBase.ComList.Count;
			}
			return sCount;
		}

		public event ProcessEventHandler ProcessMsg;
		public delegate void ProcessEventHandler(string txt,string fileName,int icount);
		/// <summary>
		/// Passes the display text, the file or component name, and either the script index or -1
		/// to each subscriber; with no subscribers nothing happens.
		/// </summary>
		protected virtual void OnProcessEvent(string txt,string fileName,int icount)
		{
			if(ProcessMsg!=null)
				ProcessMsg(txt,fileName,icount);
		}

		/// <summary>
		/// 清空tempdb数据库中的临时表
		/// </summary>
		private void ClearTempData()
		{
			// Drops every user table in tempdb whose name is under 100 characters, one at a time
			// through a cursor with dynamic DROP statements. It uses the bare connection prefix
			// with no database name appended. Any error is ignored, so the upgrade goes on even if
			// tempdb cannot be cleared.
			SqlConnection conn = new SqlConnection();
			SqlCommand cmd=new SqlCommand();
			try
			{
				StringBuilder sbSql=new StringBuilder(" declare @chrsql  as varchar(200) \n ");
				sbSql.Append("  declare @chrName  as varchar(100) \n ");
				sbSql.Append(" Declare rec  Cursor \n ");
				sbSql.Append("  for  select  name from  tempdb..sysobjects  where xtype ='u' and len(name)<100 \n ");
				sbSql.Append("  open  rec \n ");
				sbSql.Append("  fetch next  from rec  into @chrname \n ");
				sbSql.Append("  while @@fetch_status = 0 \n ");
				sbSql.Append("  begin \n ");
				sbSql.Append("       set @chrsql = 'drop table tempdb..['+ ltrim(rtrim(@chrname))+']' \n ");
				sbSql.Append("       exec ( @chrsql   ) \n ");
				sbSql.Append("       fetch next  from rec  into @chrname \n ");
				sbSql.Append("  End \n ");
				sbSql.Append("  deallocate rec ");

				conn.ConnectionString=sqlClientConnectionStr;
				conn.Open();
				cmd.Connection=conn;
				cmd.CommandText=sbSql.ToString();
				cmd.CommandType=CommandType.Text;
				cmd.ExecuteNonQuery();
			}
			catch
			{
				return;
			}
			finally
			{
				cmd.Dispose();
				if(conn.State==ConnectionState.Open)
					conn.Close();
				conn.Dispose();
			}
		}

		private bool IsGo(string line)
		{
			// Matches a line holding only GO in any case, with surrounding blanks or tabs, such as
			// "  go\t". "GO 5" or GO followed by a comment is kept as script text.
			if(line.Trim().Replace("\t","").ToUpper().Equals("GO"))
			{
				return true;
			}
			return false;
		}
		
		private string GetDBName(string cnnStr)
		{
			// Finds the catalog key even when written "Initial Catalog", since spaces are removed
			// before the prefix test. For example, "data source=s;initial catalog=UFData_001_2015"
			// gives "UFData_001_2015". Without the key it returns "".
			string[] cnnSet=cnnStr.Split(";".ToCharArray());
			for(int i=0;i<cnnSet.Length;i++)
			{
				if(cnnSet[i].ToLower().Trim().Replace(" ","").StartsWith("initialcatalog"))
				{
					return cnnSet[i].Split("=".ToCharArray())[1].Trim();
				}
			}
			return "";
		}

		private static string QuoteName(string name)
		{
			// Doubles closing brackets so any name stays one identifier: "a]b" becomes "[a]]b]".
			return "[" + name.Replace("]","]]") + "]";
		}

		public ArrayList GetUFDataList(string cnStr)
		{
			DataSet ds=new DataSet();
			// A length of 15 fits "UFData_" plus a 3-character account id, "_" and a 4-digit year,
			// for example "UFData_001_2015". If none are found it falls back to ufsystem, and then
			// to the PDM database tagged with a "[PDM]" prefix.
			string strSql="select name from sysdatabases where name like 'ufdata_%' and len(name)=15";
			ArrayList alDBList=new ArrayList();

			try
			{
				ds=ExecuteDataSet(cnStr,strSql);

				foreach(DataRow dr in ds.Tables[0].Rows)
				{
					alDBList.Add(dr[0].ToString());
				}

				if(alDBList.Count==0)
				{
					strSql="select name from sysdatabases where name ='ufsystem'";
					ds=ExecuteDataSet(cnStr,strSql);

					foreach(DataRow dr in ds.Tables[0].Rows)
					{
						alDBList.Add(dr[0].ToString());
					}
				}

				if(alDBList.Count==0)
				{
					//获取PDM数据库
					string pdm=GetPDMDBName(cnStr);
					if(pdm!="")
						alDBList.Add("[PDM]" + pdm);
				}

				return alDBList;
			}
			catch(System.Exception ex)
			{
				throw ex;
			}
			finally
			{
				ds.Dispose();
			}
		}

		//执行语句生成一个dataset
		public static DataSet ExecuteDataSet(string cnStr,string strSql)
		{
			// The DataSet is filled before the connection closes, so the caller gets it
			// disconnected and owns its disposal.
			SqlConnection cnn=new SqlConnection();
			SqlCommand cmd=new SqlCommand();
			SqlDataAdapter adapter=new SqlDataAdapter();
			DataSet ds=new DataSet();

			try
			{
				cnn.ConnectionString=cnStr;
				cnn.Open();
				cmd=new SqlCommand(strSql,cnn);
				cmd.CommandType = CommandType.Text;

				adapter.SelectCommand=cmd;
				adapter.Fill(ds);
				return ds;
			}
			catch(System.Exception ex)
			{
				throw ex;
			}
			finally
			{
				cmd.Dispose();
				if(cnn.State==ConnectionState.Open)
					cnn.Close();
				cnn.Dispose();
				adapter.Dispose();
			}
		}

		//执行语句
		public static void ExecuteSql(string cnStr,string strSql)
		{
			SqlConnection cnn=new SqlConnection();
			SqlCommand cmd=new SqlCommand();

			try
			{
				cnn.ConnectionString=cnStr;
				cnn.Open();
				cmd=new SqlCommand(strSql,cnn);
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
				
			}
			catch(System.Exception ex)
			{
				throw ex;
			}
			finally
			{
				cmd.Dispose();
				if(cnn.State==ConnectionState.Open)
					cnn.Close();
				cnn.Dispose();
			}
		}



		public static bool testConnString(string connstring)
		{
			// Returns true or throws: a SqlException becomes an ApplicationException with the
			// server message, and other exceptions pass through unchanged.
			SqlConnection conn=new SqlConnection(connstring);
			try
			{
				conn.Open();
				return true;
			}
			catch(SqlException se)
			{
				//连接失败
				throw new ApplicationException("连接不成功\n"+se.Message);
			}
			finally
			{
				//关闭连接
				if(conn.State == ConnectionState.Open)
					conn.Close();
			}
		}

		/// <summary>
		/// 检查数据库配置 
		/// </summary>
		/// <param name="msg">检查出错时返回出错信息</param>
		public static bool CheckConfigData(SpusConfig config,out string msg)
		{
			// Tests ufsystem first and then each UFData_ name; the first failure stops the test.
			// If ufsystem fails, dbName is still "", so the message names no database.
			string dbName="";
			//更换服务器，安装时只有数据库服务器地址，没有账号密码，意味着账套列表为空，所以账套为空则检查通过
			msg="";
			if(config.UFDataList.Count==0)
				return true;

			try
			{
				//ufsystem必须要有
				testConnString(GetConnectString(config,"ufsystem"));

				foreach (string ufdata in config.UFDataList)
				{
					dbName=ufdata;
					testConnString(GetConnectString(config,ufdata));
				}
				return true;
			}
			catch(System.Exception ex)
			{
				msg="数据库 " + dbName +" " + ex.Message;
				return false;
			}
		}
		/// <summary>
		/// 产生连接字符串
		/// </summary>
		private static string GetConnectString(SpusConfig config,string dbName)
		{
			string connStr=string.Empty;
			// Windows authentication uses SSPI; otherwise the user and password are quoted, with
			// embedded double quotes doubled so they cannot end the value early.
			if(config.WindowsAuth)
				connStr="data source=" + config.ServerName + ";Current Language=Simplified Chinese;integrated security=SSPI;initial catalog=" + dbName ;
			else
				connStr="data source=" + config.ServerName + ";Current Language=Simplified Chinese;user id=\"" + config.UserName.Replace("\"","\"\"") + "\";password=\"" + config.Password.Replace("\"","\"\"") + "\";initial catalog=" + dbName;
			return connStr;
		}

		public static string GetServerHostName(string cnStr)
		{
			DataSet ds=new DataSet();
			try
			{
				// SERVERPROPERTY('ServerName') returns the server's own name, including any
				// instance part, rather than the name used in the connection string.
				string strSql=" select SERVERPROPERTY ('ServerName') ";
				ds=DBAccess.ExecuteDataSet(cnStr,strSql);
				if(ds.Tables[0].Rows.Count>0)
					return ds.Tables[0].Rows[0][0].ToString();
				else
					throw new Exception("SERVERPROPERTY ('ServerName')没有返回值");
			}
			catch(System.Exception ex)
			{
				throw new Exception("获取数据库服务器主机名称失败" + ex.Message);
			}
			finally
			{
				ds.Dispose();
			}
		}

		
		public static string GetPDMDBName(string cnStr)
		{
			string strSql="";
			string retVal="";
			DataSet ds=new DataSet();
			try
			{
				// TOP 1 keeps at most one row. A missing AA_PDMDatabase table gives an empty
				// result, and any error also gives "", which GetUFDataList treats as no PDM
				// database.
				strSql="IF EXISTS(SELECT 1 FROM SYSOBJECTS WHERE NAME ='AA_PDMDatabase' AND XTYPE='U') SELECT TOP 1 cDatabase FROM AA_PDMDatabase ELSE SELECT 1 WHERE 1=2";
				ds=DBAccess.ExecuteDataSet(cnStr,strSql);

				foreach(DataRow dr in ds.Tables[0].Rows)
				{
					retVal=dr[0].ToString();
				}
				return retVal;
				
			}
			catch
			{
				return "";
			}
			finally
			{
				ds.Dispose();
			}
		}
	}

}
