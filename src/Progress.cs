/*
 * Progress window driven by DBAccess.ProcessMsg events. Each event's index is scaled against the
 * total count into a 0–100 bar, and the label shows the label's starting text followed by the
 * current file name. Every close request is refused, so the user cannot close the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DBEnginSys
{
	/// <summary>
	/// Progress 的摘要说明。
	/// </summary>
	public class Progress : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.Label lblMsg;
		/// <summary>
		/// 必需的设计器变量。
		/// </summary>
		private System.ComponentModel.Container components = null;

		//进度条总数
		private int _count;
		//进度条当前
		private int _index;
		private string _msgTitle = "";

		public Progress()
		{
			//
			// Windows 窗体设计器支持所必需的
			//
			InitializeComponent();
		}

		public Progress(DBAccess access,int count)
		{
			access.ProcessMsg +=new DBAccess.ProcessEventHandler(this.ShowProcess);
			_count =count;

			InitializeComponent();
			
			// The bar works in percent rather than file count.
			this.progressBar.Maximum =100;
			this.progressBar.Minimum =0;
		}

		/// <summary>
		/// 清理所有正在使用的资源。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void ShowProcess(string txt,string fileName,int index)
		{
			// Skips plain status messages, such as those sent with an empty file name and index
			// -1.
			if (fileName.Trim()=="" ||index==-1)
				return;
			_index = index;
			// For count 8 and index 2 this gives 25. A count of 0 gives infinity, and Convert
			// throws OverflowException; an index above count would push the value past 100.
			progressBar.Value =System.Convert.ToInt16(100.0/_count*index);
			lblMsg.Text =_msgTitle + " " + fileName;
			this.Refresh();
			Application.DoEvents();
		}



		#region Windows 窗体设计器生成的代码
		/// <summary>
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Progress));
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.lblMsg = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBar
            // 
            this.progressBar.AccessibleDescription = resources.GetString("progressBar.AccessibleDescription");
            this.progressBar.AccessibleName = resources.GetString("progressBar.AccessibleName");
            this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("progressBar.Anchor")));
            this.progressBar.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("progressBar.BackgroundImage")));
            this.progressBar.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("progressBar.Dock")));
            this.progressBar.Enabled = ((bool)(resources.GetObject("progressBar.Enabled")));
            this.progressBar.Font = ((System.Drawing.Font)(resources.GetObject("progressBar.Font")));
            this.progressBar.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("progressBar.ImeMode")));
            this.progressBar.Location = ((System.Drawing.Point)(resources.GetObject("progressBar.Location")));
            this.progressBar.Name = "progressBar";
            this.progressBar.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("progressBar.RightToLeft")));
            this.progressBar.Size = ((System.Drawing.Size)(resources.GetObject("progressBar.Size")));
            this.progressBar.TabIndex = ((int)(resources.GetObject("progressBar.TabIndex")));
            this.progressBar.Text = resources.GetString("progressBar.Text");
            this.progressBar.Visible = ((bool)(resources.GetObject("progressBar.Visible")));
            // 
            // lblMsg
            // 
            this.lblMsg.AccessibleDescription = resources.GetString("lblMsg.AccessibleDescription");
            this.lblMsg.AccessibleName = resources.GetString("lblMsg.AccessibleName");
            this.lblMsg.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("lblMsg.Anchor")));
            this.lblMsg.AutoSize = ((bool)(resources.GetObject("lblMsg.AutoSize")));
            this.lblMsg.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("lblMsg.Dock")));
            this.lblMsg.Enabled = ((bool)(resources.GetObject("lblMsg.Enabled")));
            this.lblMsg.Font = ((System.Drawing.Font)(resources.GetObject("lblMsg.Font")));
            this.lblMsg.Image = ((System.Drawing.Image)(resources.GetObject("lblMsg.Image")));
            this.lblMsg.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lblMsg.ImageAlign")));
            this.lblMsg.ImageIndex = ((int)(resources.GetObject("lblMsg.ImageIndex")));
            this.lblMsg.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("lblMsg.ImeMode")));
            this.lblMsg.Location = ((System.Drawing.Point)(resources.GetObject("lblMsg.Location")));
            this.lblMsg.Name = "lblMsg";
            this.lblMsg.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("lblMsg.RightToLeft")));
            this.lblMsg.Size = ((System.Drawing.Size)(resources.GetObject("lblMsg.Size")));
            this.lblMsg.TabIndex = ((int)(resources.GetObject("lblMsg.TabIndex")));
            this.lblMsg.Text = resources.GetString("lblMsg.Text");
            this.lblMsg.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("lblMsg.TextAlign")));
            this.lblMsg.Visible = ((bool)(resources.GetObject("lblMsg.Visible")));
            // 
            // Progress
            // 
            this.AccessibleDescription = resources.GetString("$this.AccessibleDescription");
            this.AccessibleName = resources.GetString("$this.AccessibleName");
            this.AutoScaleBaseSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScaleBaseSize")));
            this.AutoScroll = ((bool)(resources.GetObject("$this.AutoScroll")));
            this.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMargin")));
            this.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMinSize")));
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.ClientSize = ((System.Drawing.Size)(resources.GetObject("$this.ClientSize")));
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.lblMsg);
            this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
            this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("$this.ImeMode")));
            this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
            this.MaximizeBox = false;
            this.MaximumSize = ((System.Drawing.Size)(resources.GetObject("$this.MaximumSize")));
            this.MinimizeBox = false;
            this.MinimumSize = ((System.Drawing.Size)(resources.GetObject("$this.MinimumSize")));
            this.Name = "Progress";
            this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
            this.ShowInTaskbar = false;
            this.StartPosition = ((System.Windows.Forms.FormStartPosition)(resources.GetObject("$this.StartPosition")));
            this.Text = resources.GetString("$this.Text");
            this.Closing += new System.ComponentModel.CancelEventHandler(this.Progress_Closing);
            this.Load += new System.EventHandler(this.Progress_Load);
            this.ResumeLayout(false);

		}
		#endregion


		private void Progress_Load(object sender, System.EventArgs e)
		{
			// Captured once at Load, so each update prefixes the same title instead of the
			// previous file name.
			_msgTitle = this.lblMsg.Text ;
			this.TopMost =true;
		}

		private void Progress_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Cancelling every Closing event also blocks Close() calls from code.
			e.Cancel = true;
		}
	}
}
