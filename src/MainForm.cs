/*
 * Window that runs one upgrade and reports its progress. AutoUpgrade creates a DBConfig for the
 * question ID, loads SpusConfig, builds the database list, and hands both to DBAccess to run the
 * scripts. Each stage returns false on failure after setting successFlag. ShowMsg appends text to
 * the box only when the form is visible. In hidden mode the caller invokes AutoUpgrade directly;
 * otherwise the first Activated event triggers it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;


namespace DBEnginSys
{
	/// <summary>
	/// MainForm 的摘要说明。
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
    {
        #region 类属性
        /// <summary> 
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.Container components = null;
        private System.Windows.Forms.TextBox textBox1;
        /// <summary>
        /// 0 on success and on configuration errors, 25001 when script execution fails.
        /// </summary>
        private int successFlag;
        private bool bHide = true;
        private string questionID = "";

        public int SuccessFlag
        {
            get { return successFlag; }
        }

        public bool BHide
        {
            set { bHide = value; }
        }

        public string QuestionID
        {
            set { questionID = value; }
        }

        public SpusConfig SpusConfigObj
        {
            // Any value set here is replaced by the new SpusConfig that GetSpusConfig creates.
            set { spusConfig = value; }
        }
        private DBEnginSys.DBConfig dbConfig;
        private SpusConfig spusConfig;

        /// <summary>
        /// Ensures the Activated handler runs the upgrade only once, although the form is activated
        /// again after each message box or focus change.
        /// </summary>
        private bool bFirstShow = true;
        #endregion

        #region 构造函数
        public MainForm(bool hide)
		{
			//
			// Windows 窗体设计器支持所必需的
			//
			InitializeComponent();
			this.bHide=hide;
		}

		/// <summary>
		/// 清理所有正在使用的资源。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Windows 窗体设计器生成的代码
		/// <summary>
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(8, 16);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBox1.Size = new System.Drawing.Size(392, 344);
            this.textBox1.TabIndex = 0;
            this.textBox1.Text = "";
            // 
            // MainForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
            this.ClientSize = new System.Drawing.Size(408, 381);
            this.Controls.Add(this.textBox1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "数据库升级程序";
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Activated += new System.EventHandler(this.MainForm_Activated);
            this.ResumeLayout(false);

		}
		#endregion

		#region 自动升级部分
		/// <summary>
		/// 自动升级
		/// </summary>
		public int AutoUpgrade()
		{
			// QuestionID must already be set, because DBConfig picks its config files from it.
			dbConfig=new DBConfig(questionID);
			if (!GetSpusConfig())
			{
				//如果折回0,则失败
				return successFlag;
			}
			if (!GetDBConfig())
			{
				return successFlag;
			}
			if (!ExecuteSql())
			{
				return successFlag;
			}
			ShowMsg("升级成功\r\n","",-1);
			if (!bHide)
			{
				MessageBox.Show(Common.GetResource("UpgradeSuccess"),"DBEngin",MessageBoxButtons.OK,MessageBoxIcon.Information);
			}
			Common.WriteServieLog(null);
			this.successFlag=0;
			return successFlag;
		}
		#endregion

		#region 公共方法

		/// <summary>
		/// 用户升级
		/// </summary>
		public void UserUpgrade()
		{
			
		}


		#endregion
		
		#region 升级部分
		/// <summary>
		/// 获取数据库更新部件配置
		/// </summary>
		/// <returns></returns>
		private bool GetSpusConfig()
		{
			try
			{
				ShowMsg("开始读取系统配置文件\r\n","",-1);
				spusConfig=new SpusConfig();
				// Thrown so the catch below logs it, shows the error box when visible, and returns
				// false.
				if (!spusConfig.AutoUpgrade)
				{
					//升级时是否在此台机器上
					//升级时如果不在此台机器就执行SQL脚本，则直接返回
					throw new Exception("未配置本机升级数据库服务器！");
				}
				// DBConfig gets the same ArrayList object, not a copy.
				this.dbConfig.UFDataList =spusConfig.UFDataList ;
				if (this.dbConfig.UFDataList .Count ==0)
				{
					//用户没有指明要升级的数据库
					ShowMsg("未设置任何账套升级！\r\n","",-1);
					Common.WriteServieLog("未设置升级账套,升级取消！");
					return false;
				}
				this.dbConfig.SetupPath =spusConfig.SetupPath ;
			}
			catch(Exception err)
			{
				ShowMsg("读取系统配置文件出错！" + err.Message  + "\r\n","",-1);
				if (!bHide)
				{
					MessageBox.Show(Common.GetResource("ConfigError")
						,"DBEngin",MessageBoxButtons.OK,MessageBoxIcon.Error);
				}
				Common.WriteServieLog("读取系统配置文件出错！" + err.Message );
				successFlag=0;
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// 得到Config.xml中的配置
		/// </summary>
		/// <returns></returns>
		private bool GetDBConfig()
		{
			try
			{
				ShowMsg("开始读取数据库升级配置文件config*.xml\r\n","",-1);
				this.dbConfig.SpusConfig =this.spusConfig ;
				// SpusConfig has to be assigned first, because GetConfig uses its connection
				// string for the PDM lookup.
				this.dbConfig.GetConfig();
			}
			catch(Exception err)
			{
				ShowMsg("读取数据库升级配置文件config.xml出错！" + err.Message  + "\r\n","",-1);
				if (!bHide)
				{
					MessageBox.Show(Common.GetResource("ConfigError"),"DBEngin",MessageBoxButtons.OK,MessageBoxIcon.Error);
				}
				Common.WriteServieLog("读取数据库升级配置文件config.xml出错！" + err.Message );
				successFlag=0;
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// 执行所有Sql脚本文件
		/// </summary>
		private bool ExecuteSql()
		{
			try
			{
				ShowMsg("开始执行SQL脚本\r\n","",-1);
				DBAccess dba=new DBAccess();
				// Routes DBAccess progress messages into this form's text box.
				dba.ProcessMsg +=new DBAccess.ProcessEventHandler(this.ShowMsg);
				dba.ExcuteSqlFile (this.dbConfig,this.spusConfig ,this.bHide);
			}
			catch (Exception err)
			{
				ShowMsg("执行SQL脚本出错！" + err.Message + "\r\n","",-1);
				if (!bHide)
				{
					MessageBox.Show(Common.GetResource("ErrorInWindows")
						,"DBEngin",MessageBoxButtons.OK,MessageBoxIcon.Error);
				}
				Common.WriteServieLog("执行SQL脚本出错！" + err.Message );
				// The same code Main returns when the patch check fails.
				successFlag = 25001;
				return false;
			}
			return true;
		}
		#endregion

		#region 事件函数
		private void MainForm_Load(object sender, System.EventArgs e)
		{
		}

		private void ShowMsg(string txt,string fileName,int icount)
		{
			if (!bHide)
			{
				// Appends, moves the caret to the end and scrolls. DoEvents lets the window
				// repaint while the long upgrade runs on the UI thread.
				this.textBox1.Text += txt;
				this.textBox1.SelectionStart = this.textBox1.Text.Length;
				this.textBox1.ScrollToCaret();
				this.textBox1.Focus();
				System.Windows.Forms.Application.DoEvents();
			}
		}

		private void MainForm_Resize(object sender, System.EventArgs e)
		{
			try
			{
				this.textBox1.Left =20;
				this.textBox1.Top =20;
				// Keeps a 20-pixel margin on each side, e.g. a form 448 wide gives a box 408 wide.
				this.textBox1.Width = this.Width - 40;
				this.textBox1.Height  = this.Height - 80;
			}
			catch
			{
			}
		}

		private void MainForm_Activated(object sender, System.EventArgs e)
		{
			if (bFirstShow)
			{
				bFirstShow =false;
				// The Activate call follows the upgrade run, which may have shown message boxes.
				this.successFlag=this.AutoUpgrade ();
				this.Activate ();
			}
		}
		#endregion

	}
}
