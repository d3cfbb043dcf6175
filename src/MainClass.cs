/*
 * Program entry point. It checks registry keys for a required patch and a skip flag, parses the
 * command line into static fields, and then constructs MainClass, whose constructor runs the whole
 * upgrade. The exit code is 25001 when the patch check fails, 0 when the skip flag is present, and
 * otherwise the form's SuccessFlag.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DBEnginSys
{
	/// <summary>
	/// MainClass 的摘要说明。
	/// </summary>
	public class MainClass
	{
		/// <summary>
		/// True means the upgrade runs without showing the form or message boxes from MainForm.
		/// </summary>
		private static bool _bHide = true;
		private static string _questionID = "";
		/// <summary>
		/// 是否显示配置窗口
		/// </summary>
		private static bool _bShowConfig = false;
		private static bool _bCancel = false;

		#region 类属性
		/// <summary>
		/// Stays at its default 0 if AutoUpgrade throws or the user cancels configuration.
		/// </summary>
		private int _successFlag ;

		#endregion

		#region 构造函数
		[STAThread]
		static int Main(string[] args)
		{
			//检查RP主线包是否安装
			if(!CheckRPPatch())
				return 25001;
			//检查是否为金碟云版本，即 DBEnginSys 是否需要跳过，跳过则直接返回
			if (IsGoldDisk() == true)
				return 0;

			// Must run before the constructor, because AutoUpgrade reads the static fields that
			// GetParam sets.
			GetParam(args);
			MainClass main = new MainClass();
			return main._successFlag;
		}

		private static bool IsGoldDisk()
		{
			try
			{
				RegistryKey lm = Registry.LocalMachine;
				string productPath = @"SOFTWARE\Selsaro\WF\V8.700\Install" + @"\Installed\NoRunDBEnginSys";

				// Only the presence of the key matters; no values are read.
				RegistryKey product = lm.OpenSubKey(productPath);
				if (product == null)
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

		private static bool CheckRPPatch(){
			try
			{
				RegistryKey lm = Registry.LocalMachine;
				string spServiceInfoPath = @"SOFTWARE\Selsaro\WF\V8.700\SPINFO\CP-U872-2389-090811-RP";
				// A missing base key means no check is needed. Otherwise some subkey must start
				// with "CP", end with "-RP", and compare at or after the reference name in
				// lowercase. Any exception still returns true, so the run goes on.
				if(lm.OpenSubKey(spServiceInfoPath) == null)
				{
					return true;
				}
				string[] spinfoPatchList = lm.OpenSubKey(@"SOFTWARE\Selsaro\WF\V8.700\SPINFO").GetSubKeyNames();
				bool bHasRight =false;
				//对应问题单的更新包版本号比对标准更新包的最高版本号大说明是更新的新的包
                foreach (string curPatch in spinfoPatchList)
				{
					if (curPatch.EndsWith("-RP") && curPatch.StartsWith("CP") && curPatch.ToLower().CompareTo("CP-U872-2389-090814-RP".ToLower())>=0)
					{
						bHasRight = true;
						break;
					}
				}
				if (!bHasRight)
				{
					MessageBox.Show("系统出现未知错误，请拨打电话 010-55501234 获得支持！","错误",MessageBoxButtons.OK,MessageBoxIcon.Error);

					MessageBox.Show("系统出现未知错误，请拨打电话 010-55501234 获得支持！", "错误",MessageBoxButtons.OK,MessageBoxIcon.Error);
					return false;
				}
				return true;
			}
			catch (Exception ex)
			{
				MessageBox.Show("调用DBEnginsys检测环境出现异常，" + ex.Message);
				return true;
			}
		}

		private static void GetParam(string[] args)
		{
			
			// With fewer than two arguments, even a lone "-o" is ignored and the run is
			// interactive for all questions, with the configuration window forced.
			if (args.Length<2)
			{
				_bHide=false;
				_questionID="all";
				_bShowConfig=true;
				return;
			}
			string[] arr = null;
			string[] issueParts =null;
			try
			{ 
				for (int i=0;i<args.Length; i++)
				{
					arr = args[i].Split(':');
					// Only the key before ':' is matched, in lowercase, and unknown keys are
					// ignored. With two or more arguments but neither -all nor a -n value,
					// _questionID stays empty.
					switch (arr[0].Trim().ToLower())
					{
						case "-o":
							_bHide=false;
							break;
						case "-all":
							_questionID="all";
							break;
						case "-n":
							//参数的格式:-n:00017304 ,注意冒号之后不能有空格,否则DBEnginSys的第一个参数是冒号.
							if (arr.Length>1)
							{
								string q=arr[1].Trim().ToLower();
								issueParts=q.Split('-');
								// The first two '-' parts are dropped, so "-n:ab-12-00017304"
								// gives "00017304"; a number without '-' is taken as it is. Any
								// error stops parsing the remaining arguments.
								_questionID =issueParts.Length>1 ? q.Replace(issueParts[0]+"-"+issueParts[1]+"-","") : q;
							}
							break;
					}
				}
			}
			catch ( Exception ex)
			{
				MessageBox.Show("调用DBEnginsys参数错误，" + ex.Message);
			}
		}

		public  MainClass()
		{
			try
			{
				this.AutoUpgrade();
			}
			catch(Exception ex)
			{

				// Errors are only logged, so the exit code keeps its default.
				Common.WriteServieLog(ex.Message);
			
			}

		}

		#endregion

		#region 自动升级部分
		private void AutoUpgrade()
		{
			// ShowConfig may set _bCancel when the configuration dialog is not confirmed.
			CheckConfig();
			if (_bCancel)
			{
				return;
			}
			MainForm form=new MainForm(_bHide);
			form.QuestionID = _questionID ;
			// Hidden mode runs the upgrade directly. Otherwise ShowDialog runs it from the form's
			// Activated handler.
			if (_bHide==true)
			{
				form.AutoUpgrade();
			}
			else
			{
				form.ShowDialog();
			}
			_successFlag=form.SuccessFlag;
		}

		private void CheckConfig()
		{
			try
			{
				// The dialog opens when the config files are missing, when it is forced, or when
				// accounts, server, or (for SQL authentication) user name are empty. A failed
				// connection check also opens it, and values entered there are not re-checked
				// here.
				if (!SpusConfig.ConfigFilesExists() || _bShowConfig)
				{
					this.ShowConfig();
					return;
				}
				SpusConfig spusConfig=new SpusConfig();
				if (spusConfig.UFDataList.Count==0||spusConfig.ServerName.Length==0||(!spusConfig.WindowsAuth&&spusConfig.UserName.Length==0))
				{
					this.ShowConfig();
					return;
				}
				string errmsg="";
				if (!DBAccess.CheckConfigData(spusConfig,out errmsg))
				{
					//如果DBEnginSys.Xml的数据库参数设置不正确,才需要ShowConfig页面,提醒配置正确的参数
					MessageBox.Show(errmsg + "\n需要重新配置升级信息");
					this.ShowConfig();
				}

			}
			catch(Exception err)
			{
				MessageBox.Show(err.Message );
			}
		}

		private void ShowConfig()
		{
			ConfigForm configForm=new ConfigForm();
			configForm.ShowDialog();
			// Any result other than OK cancels the upgrade.
			if (configForm.DialogResult!=DialogResult.OK)
			{
				_bCancel=true;
				Common.WriteServieLog("当前问题号为:" + _questionID + " 用户取消升级");
			}
			configForm.Dispose();
		} 
		#endregion

	}
}
