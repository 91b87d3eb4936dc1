/*
 * Hosts the installer window. Loading the form starts a worker thread that runs Refresh, which
 * reads the install path, updates the database, then copies the two XML files, each step only
 * after the previous one succeeded. The worker sets the label and progress bar directly, which
 * works because cross-thread checks are turned off. When done it posts Finish to the UI thread,
 * which enables the button and aborts the worker; clicking Finish exits the application.
 */
using System;
using System.Drawing;
using System.Runtime;
using System.Windows.Forms;
using System.Threading;
using HCLanguagePack.Common;
using System.Data.SqlClient;
using Microsoft.Win32;
using HCAdminLib;

namespace HCLanguagePack
{
	public class HCLanguagePack : System.Windows.Forms.Form
	{
		private System.ComponentModel.Container components = null;
		private Thread m_objThread;
		private System.Windows.Forms.Label lblStatus;
		private System.Windows.Forms.ProgressBar updbar;
		private MethodInvoker CalltoFinish;
		private System.Windows.Forms.Button btnFinish;
		/// <summary>
		/// Refresh sets this from the registry, and CHCommon's copy methods read it, so it must be
		/// filled before they run.
		/// </summary>
		public static string szHCPath = "";

		public HCLanguagePack()
		{
			InitializeComponent();
			CalltoFinish = new MethodInvoker(this.Finish);
			// Lets the worker thread set control properties without marshaling to the UI thread.
			Form.CheckForIllegalCrossThreadCalls = false;
		}

		protected override void Dispose( bool disposing )
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.lblStatus = new System.Windows.Forms.Label();
			this.updbar = new System.Windows.Forms.ProgressBar();
			this.btnFinish = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblStatus
			// 
			this.lblStatus.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblStatus.ForeColor = System.Drawing.SystemColors.ControlText;
			this.lblStatus.Location = new System.Drawing.Point(10, 9);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(432, 27);
			this.lblStatus.TabIndex = 0;
			this.lblStatus.Text = "Extracting Language Pack";
			// 
			// updbar
			// 
			this.updbar.Location = new System.Drawing.Point(10, 55);
			this.updbar.Name = "updbar";
			this.updbar.Size = new System.Drawing.Size(432, 19);
			this.updbar.TabIndex = 1;
			// 
			// btnFinish
			// 
			this.btnFinish.Location = new System.Drawing.Point(451, 102);
			this.btnFinish.Name = "btnFinish";
			this.btnFinish.Size = new System.Drawing.Size(90, 26);
			this.btnFinish.TabIndex = 2;
			this.btnFinish.Text = "Finish";
			this.btnFinish.Click += new System.EventHandler(this.btnFinish_Click);
			// 
			// HCLanguagePack
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 15);
			this.ClientSize = new System.Drawing.Size(557, 143);
			this.ControlBox = false;
			this.Controls.Add(this.btnFinish);
			this.Controls.Add(this.updbar);
			this.Controls.Add(this.lblStatus);
			this.Name = "HCLanguagePack";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Install Language Pack - Hosting Controller";
			this.Load += new System.EventHandler(this.HCLanguagePack_Load);
			this.ResumeLayout(false);

		}
		#endregion

		[STAThread]
		static void Main() 
		{
			Application.Run(new HCLanguagePack());
		}

		//  Public function used to close thread from module
		public void CloseThread()
		{
			try
			{
				m_objThread.Abort();
			}
			catch(Exception)
			{
			}
		}

		//		Refresh function used to set lable and progressbar text
		private void HCLanguagePack_Load(object sender, System.EventArgs e) 
		{
			ThreadStart threadDelegate = new ThreadStart(this.Refresh);
			m_objThread = new Thread(threadDelegate);
			m_objThread.Start();
		}

		public void Refresh() 
		{			
			// Progress advances by 2 after the registry read and by 2 after Contents.xml, and the
			// loop below fills the rest.
			updbar.Maximum = 10;

			bool
				bIsSuccess = false;

			try					
			{
				btnFinish.Enabled = false;
				CHCommon objHCCommon = new CHCommon();														
				string szLanguages = objHCCommon.GetLanguages();
				CHCDBHandler objRead = new CHCDBHandler();
				szHCPath = objRead.ReadKey("General", "InstallPath");
                updbar.Increment(2);
                lblStatus.Text = "Updating Database…";
                if(szLanguages!="" && szHCPath!="")
				{
                    bIsSuccess = objHCCommon.UpdateSignupTemplates(szLanguages);
					if (bIsSuccess)
					{
						lblStatus.Text = "Copying Contents(XML)…";
                        bIsSuccess = objHCCommon.CopyContentXML(szLanguages);
						if (bIsSuccess)
						{
                            updbar.Increment(2);
							lblStatus.Text = "Copying Error Codes (XML)…";
                            bIsSuccess = objHCCommon.CopyErrorCodesXML(szLanguages);
						}
					}
				}
				else
				{
					bIsSuccess = false;
					// When only the language name is empty, szError keeps whatever GetLanguages
					// left there, possibly nothing.
					if(szHCPath=="")
					{
						CHCommon.szError = "Hosting Controller installation not found.";
					}
				}

				// From a value of 4 the loop calls Increment seven times; Increment stops at
				// Maximum, so the bar ends full.
				if(updbar.Value < updbar.Maximum)
				{
					for(int i=updbar.Value;i<=updbar.Maximum;i++)
					{
						updbar.Increment(1);
					}
				}

				btnFinish.Enabled = true;
				if(bIsSuccess == true)			
				{
					lblStatus.Text = "Success: Language Pack installed successfully.";
					lblStatus.ForeColor = Color.Green;
				}
				else
				{
					lblStatus.ForeColor = Color.Red;
					lblStatus.Text = "Error : " + CHCommon.szError;
				}
				// BeginInvoke queues Finish on the UI thread and returns at once, so the worker
				// does not wait for it.
				this.BeginInvoke(CalltoFinish);
            }
            catch (Exception)
            {
            }
        }
			
		private void Finish()
		{
			btnFinish.Enabled = true;
			CloseThread();
		}

		private void btnFinish_Click(object sender, System.EventArgs e)
		{
			Application.Exit();
		}
	}
}
