using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WebServer.Tests
{
    public class ProgramTests
    {
        static readonly string Site = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example");

        // Runs WelveVo's entry point on a UI thread of its own, as the program would run it.
        static Thread Start(params string[] args)
        {
            Thread main = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            return main;
        }

        static Form WaitForWindow()
        {
            for (int i = 0; i < 600; i++)
            {
                if (Application.OpenForms.Count > 0) return Application.OpenForms[0];
                Thread.Sleep(100);
            }
            throw new TimeoutException("no window opened");
        }

        static void Close(Form window)
        {
            window.Invoke(new Action(window.Close));
        }

        [Theory]
        [InlineData("帮助")]
        [InlineData("帮助", "x", "-m")]
        [InlineData("出错", "-m:.", "-p:abc")]
        [InlineData("出错", "-m:.", "-p:80")]
        public void BadArgumentsShowABoxAndStartNothing(string caption, params string[] args)
        {
            Thread main = Start(args);
            Form box = WaitForWindow();
            string shown = box.Text;
            Close(box);
            Assert.Equal(caption, shown);
            Assert.True(main.Join(10000), "the program went on after the box");
        }

        [Fact]
        public void ServesTheSiteUntilTheWindowCloses()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Thread main = Start("-m:" + Site, "-v:Test", "-p:" + port);
            Form window = WaitForWindow();
            string url = "http://localhost:" + port + "/Test";
            string page;
            try
            {
                page = new WebClient().DownloadString(url + "?n=7");
            }
            finally
            {
                Close(window);
            }
            Assert.Contains("<title>WelveVo /Test</title>", page);
            Assert.Contains("7 × 7 = 49", page);
            Assert.True(main.Join(10000), "the program went on after its window closed");
            Assert.Throws<WebException>(() => new WebClient().DownloadString(url));
        }
    }
}
