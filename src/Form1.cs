/*
 * Checks a remote XML manifest for a newer program version and, if there is one, downloads it,
 * stops the running copy, replaces its executable, records the new version and restarts it.
 * Form1_Load reads the local Updata.xml, then runs UpData on a worker thread. UpData calls
 * GetUriVersion, DownloadFile, Kill and GengXinBanBenHao in that order, because each step needs
 * the fields or files the one before it set. Control changes from the worker go through
 * OnFormThread. timer1 shows the time elapsed since UpData began.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Xml;
namespace PelroTec
{
	public class Form1 : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		
		/// <summary>
		/// uri, filename and version are filled from the remote manifest by GetUriVersion; xmluri
		/// and oldversion come from the local Updata.xml in Form1_Load.
		/// </summary>
		public String uri="";
		public String filename="";
		public String version="";
		public String xmluri="";
		public String xmlname="";
		public String oldversion="";
		private System.Windows.Forms.Button guanbi_btn;
		private System.Windows.Forms.Label shuoming_lab;
		private System.Windows.Forms.ProgressBar jindu_pb;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label time_lab;
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// Set when UpData starts; timer1_Tick measures the elapsed time shown in time_lab from
		/// this moment.
		/// </summary>
		private DateTime oldtime;
		private System.Windows.Forms.Timer timer1;
		public Form1()
		{
			//
			// Windows 窗体设计器支持所必需的
			//
			InitializeComponent();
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

		#region Windows 窗体设计器生成的代码
		/// <summary>
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
			this.guanbi_btn = new System.Windows.Forms.Button();
			this.shuoming_lab = new System.Windows.Forms.Label();
			this.jindu_pb = new System.Windows.Forms.ProgressBar();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.time_lab = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// guanbi_btn
			// 
			this.guanbi_btn.BackColor = System.Drawing.Color.Transparent;
			this.guanbi_btn.Location = new System.Drawing.Point(352, 160);
			this.guanbi_btn.Name = "guanbi_btn";
			this.guanbi_btn.Size = new System.Drawing.Size(75, 25);
			this.guanbi_btn.TabIndex = 4;
			this.guanbi_btn.Text = "关  闭";
			this.guanbi_btn.UseVisualStyleBackColor = false;
			this.guanbi_btn.Click += new System.EventHandler(this.guanbi_btn_Click);
			// 
			// shuoming_lab
			// 
			this.shuoming_lab.AutoSize = true;
			this.shuoming_lab.Location = new System.Drawing.Point(8, 44);
			this.shuoming_lab.Name = "shuoming_lab";
			this.shuoming_lab.Size = new System.Drawing.Size(101, 12);
			this.shuoming_lab.TabIndex = 5;
			this.shuoming_lab.Text = "正在获取更新信息";
			// 
			// jindu_pb
			// 
			this.jindu_pb.Location = new System.Drawing.Point(6, 79);
			this.jindu_pb.Name = "jindu_pb";
			this.jindu_pb.Size = new System.Drawing.Size(409, 23);
			this.jindu_pb.TabIndex = 6;
			this.jindu_pb.Visible = false;
			// 
			// groupBox1
			// 
			this.groupBox1.BackColor = System.Drawing.Color.Transparent;
			this.groupBox1.Controls.Add(this.time_lab);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Controls.Add(this.jindu_pb);
			this.groupBox1.Controls.Add(this.shuoming_lab);
			this.groupBox1.Location = new System.Drawing.Point(12, 3);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(426, 151);
			this.groupBox1.TabIndex = 7;
			this.groupBox1.TabStop = false;
			// 
			// time_lab
			// 
			this.time_lab.AutoSize = true;
			this.time_lab.Location = new System.Drawing.Point(281, 44);
			this.time_lab.Name = "time_lab";
			this.time_lab.Size = new System.Drawing.Size(53, 12);
			this.time_lab.TabIndex = 8;
			this.time_lab.Text = "00:00:00";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(193, 44);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(65, 12);
			this.label1.TabIndex = 7;
			this.label1.Text = "使用时间：";
			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Interval = 1000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(444, 192);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.guanbi_btn);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Form1";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "在线更新";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		private void Form1_Load(object sender, System.EventArgs e)
		{
			XmlDocument xmldoc=new XmlDocument();
			// The path is relative, so it resolves against the current working directory. Child
			// nodes are read by position (manifest address, name, installed version), so the
			// element order in the file matters.
			xmldoc.Load("Updata.xml");
			xmluri=xmldoc.DocumentElement.ChildNodes[0].InnerText;
			xmlname=xmldoc.DocumentElement.ChildNodes[1].InnerText;
			oldversion=xmldoc.DocumentElement.ChildNodes[2].InnerText;
			
			// Turns off the runtime's check for control access from other threads; UpData and
			// DownloadFile still route their control changes through OnFormThread.
			Control .CheckForIllegalCrossThreadCalls=false;
			System.Threading.Thread thData=new System.Threading.Thread(this.UpData);
			thData.Start();
		}
		public void UpData()
		{
			try
			{
				 oldtime=System.DateTime.Now;
				 OnFormThread(delegate{timer1.Enabled=true;});
                 OnFormThread(timer1.Start);
				OnFormThread(delegate{shuoming_lab.Text="正在获取更新信息...";});
					string vcVersion=GetUriVersion();
					// Version compares dotted parts numerically, so "1.2.10" is newer than
					// "1.2.9". A string that cannot be parsed throws and ends in the catch below.
					if(new Version(vcVersion)>new Version(oldversion))
					{
						OnFormThread(delegate{shuoming_lab.Text="正在下载升级文件，请等待...";});
						OnFormThread(delegate{jindu_pb.Visible=true;});
						DownloadFile(uri,Application.StartupPath+"\\"+filename,jindu_pb,shuoming_lab);
					
						OnFormThread(delegate{shuoming_lab.Text="即将关闭主程序...";});
						// Stopping processes named after the update comes before the copy so that
						// the copy can overwrite the executable.
						Kill();
						OnFormThread(delegate{shuoming_lab.Text="正在更新文件，请等待...";});
                        // The download is saved without an extension, copied over filename +
                        // ".exe", and then deleted.
                        FileInfo fi=new FileInfo(Application.StartupPath+"\\"+filename);
						fi.CopyTo(Application.StartupPath+"\\"+filename+".exe",true);
						fi.Delete();
						// The local version number is written only after the new executable is in
						// place, so a failed copy leaves the old version recorded.
						GengXinBanBenHao();
						
						OnFormThread(delegate{shuoming_lab.Text="更新完成，即将重新启动主程序！";});
						System.Diagnostics.Process.Start(Application.StartupPath+"\\"+filename+".exe");
						OnFormThread(this.Close);
				}
				else
				{
                    OnFormThread(timer1.Stop);
                    OnFormThread(delegate{shuoming_lab.Text=" 软件已是最新版，无需升级！";});
				}

			}
			catch(Exception e)
			{
				// Any failure ends here, including a network error, an unparsable version or a
				// refused file name. The form then closes without retrying.
				MessageBox.Show("更新失败，错误详细信息如下："+e.Message);
				OnFormThread(this.Close);
			}
		}
		// Hands action to the thread that owns the form, without waiting, while the form is open; once it is closed, runs it here.
		private void OnFormThread(MethodInvoker action)
		{
			if(IsHandleCreated && !IsDisposed)
			{
				BeginInvoke(action);
			}
			else
			{
				action();
			}
		}
		public String GetUriVersion()
		{
			XmlDocument xmldoc=new XmlDocument();
			XmlReaderSettings settings=new XmlReaderSettings();
			settings.DtdProcessing=DtdProcessing.Ignore;
			using(XmlReader reader=XmlReader.Create(xmluri,settings))
			{
				xmldoc.Load(reader);
			}
			uri=xmldoc.DocumentElement.ChildNodes[0].InnerText;
			filename=xmldoc.DocumentElement.ChildNodes[1].InnerText;
			// Refuses any name that could leave StartupPath. For example, "sub\\app" contains a
			// separator and GetFileName returns "app", so it is rejected.
			if(filename.Length==0 || filename=="." || filename==".." || filename.IndexOfAny(Path.GetInvalidFileNameChars())>=0 || filename!=Path.GetFileName(filename))
			{
				throw new InvalidDataException("更新文件名无效："+filename);
			}
			version=xmldoc.DocumentElement.ChildNodes[2].InnerText;
			return version;
		}
		public void DownloadFile(string URL, string filename, ProgressBar prog,Label label)
		{
            float percent=0;
            try
            {
                HttpWebRequest Myrq=(HttpWebRequest)HttpWebRequest.Create(URL);
                HttpWebResponse myrp=(HttpWebResponse)Myrq.GetResponse(); 
                // ContentLength is -1 when the server sends no length. In that case the progress
                // bar and percentage updates below are skipped, but the file is still saved.
                long totalBytes=myrp.ContentLength;
                if (prog!=null && totalBytes>=0)
                {
                    OnFormThread(delegate{prog.Maximum=(int)totalBytes;});
                }
                Stream st = myrp.GetResponseStream(); 
                Stream so=new FileStream(filename,FileMode.Create);
                long totalDownloadedByte=0;
                byte[] by= new byte[1024];
                // Reads up to 1024 bytes at a time until Read returns 0 at the end of the stream.
                int osize = st.Read(by, 0, by.Length);
                while (osize > 0) 
                {
                    totalDownloadedByte = osize + totalDownloadedByte;
                    System.Windows.Forms.Application.DoEvents();
                    so.Write(by,0,osize); 
                    if (prog!=null && totalBytes>=0)
                    {
                        OnFormThread(delegate{prog.Value=(int)totalDownloadedByte;});
                    }
                    osize = st.Read(by, 0, by.Length);
                    if (totalBytes>=0)
                    {
                        // For example, 2048 of 4096 bytes gives 50. The value is computed after
                        // the next read is issued but reflects only the bytes already written.
                        percent=(float)totalDownloadedByte/totalBytes*100;
                        OnFormThread(delegate{label.Text="当前更新进度："+percent.ToString()+"%";});
                    }
                    System.Windows.Forms.Application.DoEvents();
                }
                OnFormThread(timer1.Stop);
                MessageBox.Show("更新文件下载完成！");
                so.Close(); 
                st.Close();
            }
            catch(System.Exception)
            {
                throw;
            }  
	

		}

        private void timer1_Tick(object sender, System.EventArgs e)
        {
            DateTime newtime=System.DateTime.Now;
            // The elapsed time comes from the stored start time rather than from counting ticks,
            // so a late or missed tick does not drift the display.
            TimeSpan ts=newtime-oldtime;
            int hour=ts.Hours;
            int miuter=ts.Minutes;
            int second=ts.Seconds;
            string strhour="";
            string strmiuter="";
            string strsecond="";
            // Pads each part to two digits. ts.Hours excludes whole days, so the display wraps
            // back to 00 after 24 hours.
            if(hour.ToString().Length==1)
            {
                strhour="0"+hour.ToString();
            }
            else
            {
                strhour=hour.ToString();
            }
            if(miuter.ToString().Length==1)
            {
                strmiuter="0"+miuter.ToString();
            }
            else
            {
                strmiuter=miuter.ToString();
            }
            if(second.ToString().Length==1)
            {
                strsecond="0"+second.ToString();
            }
            else
            {
                strsecond=second.ToString();
            }
            time_lab.Text=strhour+":"+strmiuter+":"+strsecond;

        }

        private void guanbi_btn_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }
        public void Kill()
        {
            System.Diagnostics.Process[] processes= System.Diagnostics.Process.GetProcesses();   
            foreach(System.Diagnostics.Process thisproc in processes)
            {
                // ProcessName has no ".exe", so it matches the extensionless filename. Every
                // matching process is killed and awaited in turn.
                if(thisproc.ProcessName== this.filename)
                {     
                    thisproc.Kill();
                    thisproc.WaitForExit();
                
                }

            }

        }
        public void GengXinBanBenHao()
        {
            XmlDocument xmldoc=new XmlDocument();
            xmldoc.Load("Updata.xml");
            // Only the third child, the installed version, is overwritten; the manifest address
            // and name are saved unchanged.
            xmldoc.DocumentElement.ChildNodes[2].InnerText=this.version;
            xmldoc.Save("Updata.xml");


        }
	
	
	}
}
