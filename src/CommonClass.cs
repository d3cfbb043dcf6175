/*
 * Provides a resource and log helper and a dialog that collects a database server, an
 * authentication mode, credentials and a set of account databases for a patch upgrade, then stores
 * them in shared XML configuration. On Load the form fills its inputs from SpusConfig and, if
 * databases were saved earlier, lists the server's databases with those pre-checked. Test and
 * fetch buttons build a connection string to master and call DBAccess. OK runs CheckData before
 * testConnectstring, because the connection string needs a server name, then writes the settings
 * to SpusConfig.xml and records the installed version and setup path in SpusCscInfo.xml.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Resources;
using System.Reflection;
using System.Threading;
using System.Globalization;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DBEnginSys
{
    public class Common
    {
        public const string MsgTitle = "升级设置";
        /// <summary>
        /// The file name is appended to this path with no separator, so the log lands in the
        /// application folder only when the base path ends with a directory separator.
        /// </summary>
        private static string LogFilePath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        private static System.Resources.ResourceManager rm = new System.Resources.ResourceManager("DBEnginSys.Resource", System.Reflection.Assembly.GetExecutingAssembly());
        /// <summary>
        /// The culture is captured once, when the type is first used, so later changes to the
        /// thread's culture do not affect GetResource.
        /// </summary>
        private static CultureInfo ci = System.Threading.Thread.CurrentThread.CurrentCulture;
        public static string GetResource(string key)
        {

            // ResourceManager.GetString returns null for an unknown key, and callers pass that
            // straight to MessageBox.Show.
            return rm.GetString(key, ci);
        }
        public static void WriteServieLog(string log)
        {
            // Every entry starts with the current timestamp; a null log produces the success line
            // instead of a custom message.
            string info = DateTime.Now.ToString() + "\n--运行数据库补丁升级数据库";

            if (log != null)
            {
                info = info + "\n--" + log + "\n";
            }
            else
            {
                info += "\n--升级成功\n";
            }
            try
            {
                string filepath = LogFilePath + "DBLog.txt";
                if (!File.Exists(filepath))
                {
                    using (StreamWriter sw = File.CreateText(filepath))
                    {
                        sw.WriteLine(info);
                    }
                }
                else
                {
                    using (StreamWriter SWriter = File.AppendText(filepath))
                    {
                        SWriter.WriteLine(info);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("The process of write file failed: {0}", ex.ToString());
            }        
        
        }

    }
    
    public class ConfigForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.CheckBox chkUpgradeLocal;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        /// <summary>
        /// These four fields hold the server and credentials in effect when the database list was
        /// last filled; ShowDBList sets them and InfoChanged compares the inputs against them.
        /// </summary>
        private bool bWindowsAuth = false;
        private string serverName = "";
        private string userName = "";
        private string password = "";
        private System.Windows.Forms.TextBox txtServer;
        private System.Windows.Forms.Panel pnAuth;
        private System.Windows.Forms.TextBox txtUserPwd;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox txtUserName;
        private System.Windows.Forms.Label lblUserName;
        private System.Windows.Forms.Label lblAccount;
        private System.Windows.Forms.CheckBox chkWindows;
        private System.Windows.Forms.Label lblServer;
        private System.Windows.Forms.Button btnTest;
        /// <summary>
        /// Database names loaded from the saved configuration, used by ShowDBList to pre-check
        /// matching list entries.
        /// </summary>
        private System.Collections.ArrayList selectDB = new ArrayList();
        private System.Windows.Forms.Button btnAll;
        private System.Windows.Forms.Button btnNone;
        private System.Windows.Forms.CheckedListBox lstDB;
        private System.Windows.Forms.Button btnGetDB;
        /// <summary>
        /// Filled by GetSetupInfo and then written out by SaveSetupInfo.
        /// </summary>
        private string _u8Version = "";
        private string _u8Path = "";
        
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.Container components = null;

        public ConfigForm()
        {
            //
            // Windows 窗体设计器支持所必需的
            //
            InitializeComponent();
        }

        /// <summary>
        /// Closes with OK only when validation, the connection test and the save all succeed; any
        /// failure leaves the dialog open.
        /// </summary>
        private void btnOK_Click(object sender, System.EventArgs e)
        {
            if (!CheckForSave())
                return;
            if (SaveData())
            {
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        private bool CheckForSave()//检查 数据 和 配置 是否通过
        {
            // CheckData must run first, since testConnectstring would otherwise build a connection
            // string with an empty server or user name.
            if (CheckData() == false)
                return false;
            if (testConnectstring() == false)
                return false;
            return true;
            
            
        }
        /// <summary>
        /// Treats a cluster install as local. Otherwise the server's host name has its instance
        /// part removed, so "MYPC\SQL1" becomes "mypc", and is compared case-insensitively with
        /// this machine's DNS host name. Errors are shown and count as not local.
        /// </summary>
        private bool IsLocal()
        {
            try
            {
                if (IsCluster())
                    return true;
                string strServer= DBAccess.GetServerHostName(GetConnectString()).Trim().ToLower();
                if (strServer.IndexOf("\\") > 0)
                    strServer = strServer.Substring(0, strServer.IndexOf("\\"));
                if (strServer != System.Net.Dns.GetHostName().ToLower().Trim())

                    return false;
                return true;
            }
            catch (System.Exception oException)
            {
                MessageBox.Show(oException.Message);
                return false;
            }
        }
        private bool IsCluster()
        {
            try
            {
                // The cluster flag is simply whether this registry key exists under
                // HKEY_LOCAL_MACHINE. Any exception, such as denied access, is treated as no
                // cluster.
                RegistryKey Cluster = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Selsaro\WF\V8.700\Install\Installed\Cluster");
                if (Cluster == null)
                    return false;
                Cluster.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }
        private void ShowDBList()
        {
            try
            {
                // Runs only when the list is empty, which is why btnGetDB_Click clears the list
                // first; otherwise calling it again would not reload anything.
                if (lstDB.Items.Count == 0)
                {
                    if (FillDBList() == false)
                        return;
                    // A clone is used so that removing matched names leaves selectDB intact for
                    // later use.
                    ArrayList arr = (ArrayList)selectDB.Clone();
                    for (int i = 0; i < lstDB.Items.Count; i++)
                    {
                        // FillDBList uppercases every item and ArrayList.Contains compares strings
                        // case-sensitively, so a saved name matches only if it is stored in upper
                        // case.
                        if (arr.Contains(lstDB.Items[i].ToString().Trim()))
                        {
                            lstDB.SetItemChecked(i, true);
                            arr.Remove(lstDB.Items[i].ToString().Trim());
                        }
                    }
                    // Whatever is left in arr was saved earlier but is missing on the server. If
                    // the leftover text is only the system database name or begins with "[pdm]",
                    // the user is just asked to configure databases; otherwise the missing names
                    // are listed.
                    if (arr.Count != 0)
                    {
                        string strError = "";
                        foreach (string s in arr)
                            strError += s + "  ";
                        if (strError.Trim().ToLower() == "ufsystem" | strError.Trim().ToLower().StartsWith("[pdm]"))
                            MessageBox.Show("请配置升级账套！", Common.MsgTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        else
                            MessageBox.Show("您最初配置的账套账套" + strError + "已经不存在，请重新配置保存！", Common.MsgTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

                    }
                    else
                    {
                        string strSelectDB = "";
                        foreach (string s in selectDB)
                            strSelectDB += s + ",";
                        if (strSelectDB != "")
                            strSelectDB = strSelectDB.Substring(0, strSelectDB.Length - 1);
                    }
                    // A server with exactly one database that is the system or a "[pdm]" database
                    // gets it checked automatically.
                    if (lstDB.Items.Count == 1)
                    {
                        if(lstDB.Items[0].ToString().Trim().ToLower() == "ufsystem" || lstDB.Items[0].ToString().Trim().ToLower().StartsWith("[pdm]"))
                        lstDB.SetItemChecked(0, true);
                    }
                    // Snapshot the credentials that produced this list, for InfoChanged.
                    serverName = txtServer.Text.Trim();
                    userName = txtUserName.Text.Trim();
                    password = txtUserPwd.Text;
                    bWindowsAuth = chkWindows.Checked;
                }
            }
            catch (System.Exception oe)
            {
                MessageBox.Show(oe.Message);
            }
        }
        private bool FillDBList()
        {
            // Connects to master with the current inputs; DBAccess.GetUFDataList supplies the
            // names.
            string cs = GetConnectString();
            DBAccess oDB = new DBAccess();

            try
            {
                ArrayList arrDB = oDB.GetUFDataList(cs);
                // Names are trimmed and uppercased, which is the form SaveData later writes out.
                foreach (string s in arrDB)
                    lstDB.Items.Add(s.Trim().ToUpper());
                // An empty result shows the NoLedger resource message and counts as failure.
                if (lstDB.Items.Count <= 0)
                {
                    MessageBox.Show(Common.GetResource("NoLedger"));
                    return false;
                }
                return true;
            }
            catch (System.Exception oe)
            {
                MessageBox.Show(oe.Message);
                return false;
            }
        }

        private bool SaveData()
        {
            string strDBList = "";
            if (CheckData() == false)
            {
                lstDB.Items.Clear();
                return false;
            }
            //将列表框中选中的账套名称拼接成字符串
            for (int i = 0; i < lstDB.Items.Count; i++)
            {
                if (lstDB.GetItemChecked(i))
                {
                    strDBList += lstDB.Items[i].ToString().Trim() + ",";
                }
            }
            if (strDBList.Length > 0)
            strDBList = strDBList.Substring(0, strDBList.Length - 1);
            // With nothing checked, the connection is tested again so an empty selection is saved
            // only against a reachable server.
            if (strDBList.Length == 0)
            {
                if (testConnectstring() == false)
                    return false;
            }
            try
            {
                //将连接串和账套命等信息发到 补丁升级的配置信息XML文件
                SpusConfig.CreateConfigFiles();
                XmlDocument spusCfgDoc = new XmlDocument();
                try
                {
                    spusCfgDoc.Load(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) + @"\UFIDASPUS\csc\SpusConfig.xml");
                    // SelectSingleNode returns null when a path is missing, so SetAttribute then
                    // throws; the inner catch traces it and rethrows, and the outer catch shows
                    // the message and returns false.
                    XmlElement updateSetting = (XmlElement)spusCfgDoc.DocumentElement.SelectSingleNode("/configuration/csc/updatesetting");
                    XmlElement dbInfoSetting = (XmlElement)spusCfgDoc.DocumentElement.SelectSingleNode("/configuration/csc/updatesetting/dbauthinfo");
                    updateSetting.SetAttribute("updatedatabase", "y");
                    dbInfoSetting.SetAttribute("dbserver", txtServer.Text.Trim());
                    dbInfoSetting.SetAttribute("database", strDBList.Replace(",", "|"));
                    dbInfoSetting.SetAttribute("authmethod", chkWindows.Checked ? "1" : "0");
                    dbInfoSetting.SetAttribute("username", txtUserName.Text.Trim());
                    // The password is encrypted with DPAPI in CurrentUser scope and stored as
                    // Base64, so it can be decrypted only under the same Windows user account.
                    dbInfoSetting.SetAttribute("userpwd", Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(txtUserPwd.Text), null, DataProtectionScope.CurrentUser)));
                    spusCfgDoc.Save(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) + @"\UFIDASPUS\csc\SpusConfig.xml");
                    // Runs after SpusConfig.xml has been saved, so if it throws, the new
                    // connection settings stay on disk even though SaveData returns false.
                    SaveSetupInfo();
                    
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("读取SpusConfig.xml文件出现错误！异常信息：" + ex.Message);
                    // Rethrown so that the outer handler shows the error to the user.
                    throw;
                }
                return true;
            }
            catch (System.Exception oe)
            {
                MessageBox.Show(oe.Message, Common.MsgTitle, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
        }
        /// <summary>
        /// Any error while reading the saved configuration is silently ignored and leaves the
        /// inputs at their designer defaults.
        /// </summary>
        private void LoadSpusConfig()
        {
            try
            {
                SpusConfig oSpusConfig = new SpusConfig();
                selectDB = oSpusConfig.UFDataList;
                chkUpgradeLocal.Checked = oSpusConfig.AutoUpgrade;
                txtServer.Text = oSpusConfig.ServerName;
                chkWindows.Checked = oSpusConfig.WindowsAuth;
                txtUserName.Text = oSpusConfig.UserName;
                txtUserPwd.Text = oSpusConfig.Password;
                // A blank saved server defaults to this machine's host name.
                if (txtServer.Text.Trim() == "")
                    txtServer.Text = System.Net.Dns.GetHostName();
                // The server is queried on open only when databases were saved earlier, so a fresh
                // configuration does not connect at startup.
                if (selectDB.Count != 0)
                    ShowDBList();
            }
            catch
            {

            }
        }
        private bool InfoChanged()
        {
            // Reports whether any input differs from the values captured when the database list
            // was filled; the password is compared untrimmed, as it is stored.
            if (txtServer.Text.Trim() != serverName || bWindowsAuth != chkWindows.Checked)
                return true;
            if (txtUserName.Text.Trim() != userName || txtUserPwd.Text != password)
                return true;
            return false;
        }

        private void chkWindows_CheckedChanged(object sender, System.EventArgs e)
        {
            // Windows authentication needs no user name or password, so their panel is hidden.
            pnAuth.Visible = !chkWindows.Checked;
        }
        private bool CheckData()
        {
            if (txtServer.Text.Trim().Length == 0)
            {
                MessageBox.Show(Common.GetResource("NeedChooseDBServer"), Common.MsgTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // A user name is required only for SQL Server authentication; an empty password
            // passes.
            if (chkWindows.Checked == false && txtUserName.Text.Trim().Length == 0)
            {
                MessageBox.Show(Common.GetResource("NeedUserName"), Common.MsgTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        private string GetConnectString()
        {
            string connString = string.Empty;
            if(chkWindows.Checked)
            {

                // Every connection targets the master database, which is where the database list
                // is read from.
                connString = "data source=" + txtServer.Text.Trim() + ";Current Language=Simplified Chinese;integrated security=SSPI;initial catalog=master";
            }
            else
            {
                // Double quotes inside the user name and password are doubled because the values
                // are wrapped in quotes; a password a"b becomes password="a""b".
                connString = "data source=" + txtServer.Text.Trim() + ";Current Language=Simplified Chinese;user id=\"" + txtUserName.Text.Trim().Replace("\"","\"\"") + "\";password=\"" + txtUserPwd.Text.Replace("\"","\"\"") + "\";initial catalog=master";
            }
           

            return connString;

        }


        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 设计器支持所需的方法 - 不要使用代码编辑器修改
        /// 此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ConfigForm));
            this.chkUpgradeLocal = new System.Windows.Forms.CheckBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.txtServer = new System.Windows.Forms.TextBox();
            this.pnAuth = new System.Windows.Forms.Panel();
            this.txtUserPwd = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.txtUserName = new System.Windows.Forms.TextBox();
            this.lblUserName = new System.Windows.Forms.Label();
            this.lblAccount = new System.Windows.Forms.Label();
            this.chkWindows = new System.Windows.Forms.CheckBox();
            this.lblServer = new System.Windows.Forms.Label();
            this.btnTest = new System.Windows.Forms.Button();
            this.btnAll = new System.Windows.Forms.Button();
            this.btnNone = new System.Windows.Forms.Button();
            this.lstDB = new System.Windows.Forms.CheckedListBox();
            this.btnGetDB = new System.Windows.Forms.Button();
            this.pnAuth.SuspendLayout();
            this.SuspendLayout();
            // 
            // chkUpgradeLocal
            // 
            this.chkUpgradeLocal.Checked = true;
            this.chkUpgradeLocal.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkUpgradeLocal.Enabled = false;
            this.chkUpgradeLocal.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.chkUpgradeLocal.Location = new System.Drawing.Point(19, 9);
            this.chkUpgradeLocal.Name = "chkUpgradeLocal";
            this.chkUpgradeLocal.Size = new System.Drawing.Size(293, 24);
            this.chkUpgradeLocal.TabIndex = 0;
            this.chkUpgradeLocal.Text = "我要从本机升级数据库服务器";
            // 
            // btnOK
            // 
            this.btnOK.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnOK.BackgroundImage")));
            this.btnOK.Font = new System.Drawing.Font("宋体", 9F);
            this.btnOK.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnOK.Location = new System.Drawing.Point(234, 332);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(76, 22);
            this.btnOK.TabIndex = 6;
            this.btnOK.Text = "确定";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.BackColor = System.Drawing.Color.White;
            this.btnCancel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnCancel.BackgroundImage")));
            this.btnCancel.Font = new System.Drawing.Font("宋体", 9F);
            this.btnCancel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnCancel.Location = new System.Drawing.Point(314, 332);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(74, 22);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "取消";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // txtServer
            // 
            this.txtServer.BackColor = System.Drawing.Color.White;
            this.txtServer.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtServer.Location = new System.Drawing.Point(97, 48);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(88, 21);
            this.txtServer.TabIndex = 0;
            this.txtServer.Text = "";
            // 
            // pnAuth
            // 
            this.pnAuth.Controls.Add(this.txtUserPwd);
            this.pnAuth.Controls.Add(this.lblPassword);
            this.pnAuth.Controls.Add(this.txtUserName);
            this.pnAuth.Controls.Add(this.lblUserName);
            this.pnAuth.Location = new System.Drawing.Point(-5, 78);
            this.pnAuth.Name = "pnAuth";
            this.pnAuth.Size = new System.Drawing.Size(464, 32);
            this.pnAuth.TabIndex = 2;
            // 
            // txtUserPwd
            // 
            this.txtUserPwd.BackColor = System.Drawing.Color.White;
            this.txtUserPwd.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtUserPwd.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.txtUserPwd.Location = new System.Drawing.Point(272, 5);
            this.txtUserPwd.Name = "txtUserPwd";
            this.txtUserPwd.PasswordChar = '*';
            this.txtUserPwd.Size = new System.Drawing.Size(120, 21);
            this.txtUserPwd.TabIndex = 2;
            this.txtUserPwd.Text = "";
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.ForeColor = System.Drawing.Color.Black;
            this.lblPassword.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lblPassword.Location = new System.Drawing.Point(216, 12);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(42, 17);
            this.lblPassword.TabIndex = 54;
            this.lblPassword.Text = "密码：";
            // 
            // txtUserName
            // 
            this.txtUserName.BackColor = System.Drawing.Color.White;
            this.txtUserName.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtUserName.Location = new System.Drawing.Point(102, 6);
            this.txtUserName.Name = "txtUserName";
            this.txtUserName.Size = new System.Drawing.Size(88, 21);
            this.txtUserName.TabIndex = 1;
            this.txtUserName.Text = "SA";
            // 
            // lblUserName
            // 
            this.lblUserName.AutoSize = true;
            this.lblUserName.ForeColor = System.Drawing.Color.Black;
            this.lblUserName.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lblUserName.Location = new System.Drawing.Point(24, 11);
            this.lblUserName.Name = "lblUserName";
            this.lblUserName.Size = new System.Drawing.Size(54, 17);
            this.lblUserName.TabIndex = 52;
            this.lblUserName.Text = "用户名：";
            // 
            // lblAccount
            // 
            this.lblAccount.AutoSize = true;
            this.lblAccount.ForeColor = System.Drawing.Color.Black;
            this.lblAccount.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lblAccount.Location = new System.Drawing.Point(19, 145);
            this.lblAccount.Name = "lblAccount";
            this.lblAccount.Size = new System.Drawing.Size(54, 17);
            this.lblAccount.TabIndex = 88;
            this.lblAccount.Text = "账  套：";
            // 
            // chkWindows
            // 
            this.chkWindows.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.chkWindows.Location = new System.Drawing.Point(216, 46);
            this.chkWindows.Name = "chkWindows";
            this.chkWindows.Size = new System.Drawing.Size(184, 24);
            this.chkWindows.TabIndex = 1;
            this.chkWindows.Text = "使用Windows验证";
            this.chkWindows.CheckedChanged += new System.EventHandler(this.chkWindows_CheckedChanged);
            // 
            // lblServer
            // 
            this.lblServer.AutoSize = true;
            this.lblServer.ForeColor = System.Drawing.Color.Black;
            this.lblServer.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lblServer.Location = new System.Drawing.Point(19, 49);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(54, 17);
            this.lblServer.TabIndex = 86;
            this.lblServer.Text = "服务器：";
            // 
            // btnTest
            // 
            this.btnTest.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnTest.BackgroundImage")));
            this.btnTest.Font = new System.Drawing.Font("宋体", 9F);
            this.btnTest.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnTest.Location = new System.Drawing.Point(306, 115);
            this.btnTest.Name = "btnTest";
            this.btnTest.Size = new System.Drawing.Size(80, 22);
            this.btnTest.TabIndex = 3;
            this.btnTest.Text = "测试连接";
            this.btnTest.Click += new System.EventHandler(this.btnTest_Click);
            // 
            // btnAll
            // 
            this.btnAll.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnAll.BackgroundImage")));
            this.btnAll.Font = new System.Drawing.Font("宋体", 9F);
            this.btnAll.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnAll.Location = new System.Drawing.Point(74, 332);
            this.btnAll.Name = "btnAll";
            this.btnAll.Size = new System.Drawing.Size(76, 22);
            this.btnAll.TabIndex = 90;
            this.btnAll.Text = "全选";
            this.btnAll.Click += new System.EventHandler(this.btnAll_Click);
            // 
            // btnNone
            // 
            this.btnNone.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnNone.BackgroundImage")));
            this.btnNone.Font = new System.Drawing.Font("宋体", 9F);
            this.btnNone.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnNone.Location = new System.Drawing.Point(154, 332);
            this.btnNone.Name = "btnNone";
            this.btnNone.Size = new System.Drawing.Size(76, 22);
            this.btnNone.TabIndex = 91;
            this.btnNone.Text = "全消";
            this.btnNone.Click += new System.EventHandler(this.btnNone_Click);
            // 
            // lstDB
            // 
            this.lstDB.BackColor = System.Drawing.Color.White;
            this.lstDB.Location = new System.Drawing.Point(97, 144);
            this.lstDB.Name = "lstDB";
            this.lstDB.Size = new System.Drawing.Size(290, 180);
            this.lstDB.TabIndex = 92;
            // 
            // btnGetDB
            // 
            this.btnGetDB.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnGetDB.BackgroundImage")));
            this.btnGetDB.Font = new System.Drawing.Font("宋体", 9F);
            this.btnGetDB.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnGetDB.Location = new System.Drawing.Point(224, 115);
            this.btnGetDB.Name = "btnGetDB";
            this.btnGetDB.Size = new System.Drawing.Size(80, 22);
            this.btnGetDB.TabIndex = 93;
            this.btnGetDB.Text = "获取账套";
            this.btnGetDB.Click += new System.EventHandler(this.btnGetDB_Click);
            // 
            // ConfigForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(410, 359);
            this.Controls.Add(this.btnGetDB);
            this.Controls.Add(this.lstDB);
            this.Controls.Add(this.btnNone);
            this.Controls.Add(this.btnAll);
            this.Controls.Add(this.btnTest);
            this.Controls.Add(this.txtServer);
            this.Controls.Add(this.chkUpgradeLocal);
            this.Controls.Add(this.lblAccount);
            this.Controls.Add(this.lblServer);
            this.Controls.Add(this.pnAuth);
            this.Controls.Add(this.chkWindows);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConfigForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "升级设置";
            this.Load += new System.EventHandler(this.ConfigForm_Load);
            this.pnAuth.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private void btnCancel_Click(object sender, System.EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void btnTest_Click(object sender, System.EventArgs e)
        {
            // Invalid input also clears the database list, so a list from earlier settings is not
            // left on screen.
            if (CheckData() == false)
            {
                lstDB.Items.Clear();
                return;
            }
            if (testConnectstring() == true)
            {
                MessageBox.Show(Common.GetResource("LinkTestSuccess"));
            }
        }
        private bool testConnectstring()
        {
            // Any exception from DBAccess.testConnString is shown to the user and turned into
            // false.
            string cs = GetConnectString();
            try
            {
                DBAccess.testConnString(cs);
                return true;
            }
            catch (System.Exception oe)
            {
                MessageBox.Show(oe.Message);
                return false;
            }
        }
        /// <summary>
        /// 把版本和路径保存到缓存配置文件中
        /// </summary>
        private void SaveSetupInfo()
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) + @"\UFIDASPUS\csc\SpusCscInfo.xml");
                // The path selects the setupinfo element of the entry whose name attribute is
                // 'u8'; if it is missing, the null reference is caught and rethrown with the
                // prefix.
                XmlElement setupInfo = (XmlElement)xmlDoc.DocumentElement.SelectSingleNode("/userinfotoken/selsaro[@name='u8']/setupinfo");
                // Must run before the attributes are set, since it fills _u8Version and _u8Path.
                GetSetupInfo();
                setupInfo.SetAttribute("minorversion", _u8Version);
                setupInfo.SetAttribute("setuppath", _u8Path);
                xmlDoc.Save(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) + @"\UFIDASPUS\csc\SpusCscInfo.xml");
                
            }
            catch (Exception ex)
            {
                // Every failure is rewrapped in a plain Exception, so the original exception type
                // is lost.
                throw new Exception("获取U8版本和路径时出现错误," + ex.Message);
            }
        }
        /// <summary>
        /// 获取产品的安装版本和路径
        /// </summary>
        private void GetSetupInfo()
        {
            // Reset so that values from an earlier save cannot survive a failed lookup.
            _u8Version = "";
            _u8Path = "";
            // The install description is read from beside the executable; a missing file is an
            // error, not a fallback.
            string strFile = Application.StartupPath + "\\MultiVerSetup.config.xml";
            if(!File.Exists(strFile))
            {
                throw new Exception(strFile + "文件不存在!");
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(strFile);
            XmlNodeList nodeLst = doc.SelectSingleNode(@"configuration/configSections/InstallInformation").ChildNodes;
                // Entries are checked in file order and the first whose UninstallGUID has an
                // uninstall registry key wins; its version, plus a setup path read from the
                // registry location it names, are taken. A missing attribute throws.
                foreach (XmlNode node in nodeLst)
                {
                    if (IsRegeditExist(node.Attributes["UninstallGUID"].Value.ToString()))
                    {
                        _u8Version = node.Attributes["DisplayVersion"].Value.ToString();
                        string u8ConfigPathPos = node.Attributes["RegistrySetupPathKeyPos"].Value.ToString();
                        string u8ConfigPathKey = node.Attributes["RegistrySetupPathKey"].Value.ToString().Trim();
                        RegistryKey myKey = Registry.LocalMachine.OpenSubKey(u8ConfigPathPos);
                     if (myKey == null)  
                        throw new Exception("注册表中找不到版本" + _u8Version + "安装路径");
                    // GetValue returns null when the named value is missing, so ToString throws
                    // here.
                    _u8Path=myKey.GetValue(u8ConfigPathKey).ToString();
                    myKey.Close();
                    if(_u8Path.Trim()=="")
                        throw new Exception("注册表中" + _u8Version + "安装路径为空");
                        // Stops at the first installed entry, so later matches are ignored.
                        break; 
                    }
                }
                // No entry matched, so the setup path comes from the default value of a fixed
                // install-path key. The version comes from the version key's default value, or a
                // literal version string when that key is absent.
                if(_u8Path=="")
                {
                    RegistryKey myKey = Registry.LocalMachine;
                    RegistryKey softKey = myKey.OpenSubKey(@"SOFTWARE\Selsaro\WF\V8.700\Install\CurrentInstPath");
                    if (softKey == null)
                        //软件未安装
                        throw new Exception("注册表中找不到安装路径");
                    _u8Path = softKey.GetValue("").ToString();
                    softKey.Close();
                    if (_u8Path.Trim() == "")
                        //软件卸载不彻底，未安装好，安装时的升级补丁出现异常
                        throw new Exception("注册表中安装路径为空");
                    softKey = myKey.OpenSubKey(@"SOFTWARE\Selsaro\WF\V8.700\Version");
                    if (softKey == null)
                        _u8Version = "8.700";
                    else
                        _u8Version = softKey.GetValue("").ToString();
                    if (softKey != null)
                        softKey.Close();
                }
             
        }

        private bool IsRegeditExist(string key)
        {
            RegistryKey myKey = Registry.LocalMachine;
            try
            {
                // Existence of the uninstall subkey for the given key under HKEY_LOCAL_MACHINE is
                // the whole test; read errors are rewrapped with a prefix.
                RegistryKey softKey = myKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + key);
                if (softKey == null) return false;
                softKey.Close();
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception("读取注册表信息出错," + ex.Message);
            }
            finally
            {
                myKey.Close();
            }
        }
        private void ConfigForm_Load(object sender, System.EventArgs e)
        {
            try
            {
                // LoadSpusConfig swallows its own errors, so this handler shows messages only from
                // code outside that try.
                LoadSpusConfig();
            }
            catch (System.Exception oe)
            {
                MessageBox.Show(oe.Message);
            }
        }

        private void btnGetDB_Click(object sender, EventArgs e)
        {
            // Invalid input clears the list so no stale entries are left behind.
            if (CheckData() == false)
            {
                lstDB.Items.Clear();
                return;
            }
            if (testConnectstring() == false)
            {
                MessageBox.Show(Common.GetResource("LinkTestFailure"));
                return ;
            }
                // Clearing first is required because ShowDBList fills the list only when it is
                // empty.
                lstDB.Items.Clear();
                ShowDBList();
        }

        private void btnAll_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < lstDB.Items.Count; i++)
            {
                lstDB.SetItemChecked(i, true);
            }
        }

        private void btnNone_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < lstDB.Items.Count; i++)
            {
                lstDB.SetItemChecked(i, false);
            }
        }
    }
}
