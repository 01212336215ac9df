/*
 * Tests Form1 end to end by writing an Updata.xml into a fresh temporary working directory,
 * pointing it at a version file on disk or at a one-shot loopback HTTP server, then showing the
 * form. The message loop is pumped until labels reach the expected text. Other tests call the
 * download, process-kill and version-record methods directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;
namespace PelroTec.Tests
{
	public class Form1Tests
	{
		/// <summary>
		/// xUnit builds a new instance per test, so each test gets its own directory.
		/// </summary>
		private string dir=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));

		public Form1Tests()
		{
			Directory.CreateDirectory(dir);
			// The relative "Updata.xml" paths below resolve against this directory.
			Environment.CurrentDirectory=dir;
		}

		/// <summary>
		/// Element order and the lack of whitespace matter, since one test compares OuterXml
		/// against this exact string.
		/// </summary>
		private static string Xml(string first,string name,string version)
		{
			return "<Updata><uri>"+first+"</uri><name>"+name+"</name><version>"+version+"</version></Updata>";
		}

		/// <summary>
		/// Every call overwrites the same server.xml, so an address taken earlier sees the new
		/// content.
		/// </summary>
		private string VersionFile(string name,string version)
		{
			string path=Path.Combine(dir,"server.xml");
			File.WriteAllText(path,Xml("x",name,version));
			return path;
		}

		// Serves body once over HTTP/1.0 on a free loopback port after delay milliseconds, with no length when length is false.
		private static string Serve(int delay,byte[] body,bool length)
		{
			// Port 0 lets the system pick a free port, read back when building the URL.
			TcpListener listener=new TcpListener(IPAddress.Loopback,0);
			listener.Start();
			Thread thread=new Thread(()=>
			{
				using(TcpClient client=listener.AcceptTcpClient())
				{
					NetworkStream stream=client.GetStream();
					StreamReader request=new StreamReader(stream);
					// Reads request header lines up to the blank line that ends them.
					while(request.ReadLine().Length>0)
					{
					}
					// Holds the answer so the client has to wait.
					Thread.Sleep(delay);
					// Without Content-Length, the body ends only when the connection closes.
					byte[] head=Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n"+(length?"Content-Length: "+body.Length+"\r\n":"")+"\r\n");
					stream.Write(head,0,head.Length);
					stream.Write(body,0,body.Length);
				}
				// Only one request is ever served.
				listener.Stop();
			});
			thread.IsBackground=true;
			thread.Start();
			return "http://localhost:"+((IPEndPoint)listener.LocalEndpoint).Port+"/";
		}

		private static T Find<T>(Form form,string name) where T:Control
		{
			return (T)form.Controls.Find(name,true)[0];
		}

		private static void WaitFor(Func<bool> done)
		{
			Stopwatch watch=Stopwatch.StartNew();
			// Pumping messages lets the form's timers and marshalled updates run on this thread,
			// giving up after 10 seconds.
			while(!done() && watch.ElapsedMilliseconds<10000)
			{
				Application.DoEvents();
			}
			// A timeout fails here.
			Assert.True(done());
		}

		private static void WaitForUpToDate(Form1 form)
		{
			WaitFor(()=>Find<Label>(form,"shuoming_lab").Text.Trim()=="软件已是最新版，无需升级！");
		}

		private static Form1 ShowChecking(string versionAddress,string installed="1.0.0")
		{
			File.WriteAllText("Updata.xml",Xml(versionAddress,"MainApp",installed));
			Form1 form=new Form1();
			form.Show();
			return form;
		}

		[Fact]
		public void StartReadsUpdataXmlAndSaysUpToDate()
		{
			File.WriteAllText("Updata.xml",Xml(VersionFile("MainApp","1.0.0"),"MainApp","1.0.0"));
			Thread ui=Thread.CurrentThread;
			bool offThread=false;
			using(Form1 form=new Form1())
			{
				// Flags any label change raised off the test thread.
				Find<Label>(form,"shuoming_lab").TextChanged+=(sender,e)=>offThread|=Thread.CurrentThread!=ui;
				form.Show();
				WaitForUpToDate(form);
				Assert.Equal("在线更新",form.Text);
			}
			Assert.False(offThread);
			// A server version below the installed one (1.0.10 against 1.1.0) still counts as up
			// to date.
			using(Form1 form=ShowChecking(VersionFile("MainApp","1.0.10"),"1.1.0"))
			{
				WaitForUpToDate(form);
			}
		}

		[Fact]
		public void DownloadFileSavesTheBytesWithProgress()
		{
			byte[] data=new byte[5000];
			new Random(1).NextBytes(data);
			string file=Path.Combine(dir,"MainApp");
			// Closes the newest open form, then stops, so it is restarted before each download.
			System.Windows.Forms.Timer closer=new System.Windows.Forms.Timer();
			closer.Interval=100;
			closer.Tick+=(sender,e)=>
			{
				if(Application.OpenForms.Count>0)
				{
					closer.Stop();
					Application.OpenForms[Application.OpenForms.Count-1].Close();
				}
			};
			using(Form1 form=new Form1())
			{
				ProgressBar bar=Find<ProgressBar>(form,"jindu_pb");
				Label label=Find<Label>(form,"shuoming_lab");
				closer.Start();
				form.DownloadFile(Serve(0,data,true),file,bar,label);
				Assert.Equal(data,File.ReadAllBytes(file));
				// The bar ends at the byte count, 5000.
				Assert.Equal(data.Length,bar.Value);
				Assert.Equal("当前更新进度：100%",label.Text);
				closer.Start();
				// The body ends at connection close, yet all bytes must still be saved.
				form.DownloadFile(Serve(0,data,false),file+"2",bar,label);
				Assert.Equal(data,File.ReadAllBytes(file+"2"));
			}
		}

		[Fact]
		public void KillEndsTheMainProgramAndTheNewVersionIsRecorded()
		{
			// A per-run name lets Kill find the copied sleep process.
			string name="pelro"+Environment.TickCount%100000;
			string path=Path.Combine(dir,name);
			File.Copy("/bin/sleep",path);
			Process main=Process.Start(path,"30");
			File.WriteAllText("Updata.xml",Xml("a","MainApp","1.0.0"));
			using(Form1 form=new Form1())
			{
				form.filename=name;
				form.version="1.0.1";
				form.Kill();
				Assert.True(main.HasExited);
				// Only the version element should change.
				form.GengXinBanBenHao();
			}
			XmlDocument doc=new XmlDocument();
			doc.Load("Updata.xml");
			Assert.Equal(Xml("a","MainApp","1.0.1"),doc.DocumentElement.OuterXml);
		}

		[Fact]
		public void TimeLabelMovesWhileTheServerHoldsItsAnswer()
		{
			// The 2200 ms hold makes the clock label advance while the check waits.
			string url=Serve(2200,Encoding.UTF8.GetBytes(Xml("x","MainApp","1.0.0")),true);
			using(Form1 form=ShowChecking(url))
			{
				WaitFor(()=>Find<Label>(form,"time_lab").Text!="00:00:00");
				WaitForUpToDate(form);
			}
		}

		[Fact]
		public void CloseButtonClosesTheWindow()
		{
			Form1 form=ShowChecking(VersionFile("MainApp","1.0.0"));
			WaitForUpToDate(form);
			Find<Button>(form,"guanbi_btn").PerformClick();
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void GetUriVersionRejectsBadFileNames()
		{
			using(Form1 form=new Form1())
			{
				// A name with a parent-directory step is rejected, and so is an empty one.
				form.xmluri=VersionFile("../MainApp","1.0.1");
				Assert.Throws<InvalidDataException>(()=>form.GetUriVersion());
				VersionFile("","1.0.1");
				Assert.Throws<InvalidDataException>(()=>form.GetUriVersion());
				VersionFile("MainApp","1.0.1");
				Assert.Equal("1.0.1",form.GetUriVersion());
			}
		}
	}
}
