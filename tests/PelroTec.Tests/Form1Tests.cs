using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;
namespace PelroTec.Tests
{
	public class Form1Tests
	{
		private string dir=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));

		public Form1Tests()
		{
			Directory.CreateDirectory(dir);
			Environment.CurrentDirectory=dir;
		}

		private static void WaitFor(Func<bool> done)
		{
			Stopwatch watch=Stopwatch.StartNew();
			while(!done() && watch.ElapsedMilliseconds<10000)
			{
				Application.DoEvents();
			}
			Assert.True(done());
		}

		private static Label Find(Form form,string name)
		{
			return (Label)form.Controls.Find(name,true)[0];
		}

		[Fact]
		public void StartReadsUpdataXmlAndSaysUpToDate()
		{
			string server=Path.Combine(dir,"server.xml");
			File.WriteAllText(server,"<Updata><uri>x</uri><name>MainApp</name><version>1.0.0</version></Updata>");
			File.WriteAllText("Updata.xml","<Updata><uri>"+server+"</uri><name>MainApp</name><version>1.0.0</version></Updata>");
			using(Form1 form=new Form1())
			{
				form.Show();
				WaitFor(()=>Find(form,"shuoming_lab").Text.Trim()=="软件已是最新版，无需升级！");
				Assert.Equal("在线更新",form.Text);
			}
		}
	}
}
