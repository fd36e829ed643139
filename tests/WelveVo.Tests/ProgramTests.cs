using System;
using System.Collections.Concurrent;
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

        static readonly BlockingCollection<Action> Runs = new BlockingCollection<Action>();

        static ProgramTests()
        {
            Environment.SetEnvironmentVariable("MONO_BROWSER_ENGINE", "webkit");
            // Mono's WinForms posts to the first thread that used it, so all runs share one UI thread, as in the program.
            Thread ui = new Thread(() => { foreach (Action run in Runs.GetConsumingEnumerable()) run(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        // Runs WelveVo's entry point on that thread; the event is set when the program ends.
        static ManualResetEvent Start(params string[] args)
        {
            ManualResetEvent ended = new ManualResetEvent(false);
            Runs.Add(() => { typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { args }); ended.Set(); });
            return ended;
        }

        static Form WaitForWindow()
        {
            for (int i = 0; i < 600 && Application.OpenForms.Count == 0; i++) Thread.Sleep(100);
            return Application.OpenForms[0];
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
            ManualResetEvent ended = Start(args);
            Form box = WaitForWindow();
            string shown = box.Text;
            Close(box);
            Assert.Equal(caption, shown);
            Assert.True(ended.WaitOne(10000), "the program went on after the box");
        }

        static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void ServesTheSiteUntilTheWindowCloses()
        {
            int port = FreePort();
            ManualResetEvent ended = Start("-m:" + Site, "-v:Test", "-p:" + port);
            Form window = WaitForWindow();
            string url = "http://localhost:" + port + "/Test";
            string page = new WebClient().DownloadString(url + "?n=7");
            Close(window);
            Assert.Contains("<title>WelveVo /Test</title>", page);
            Assert.Contains("7 × 7 = 49", page);
            Assert.True(ended.WaitOne(10000), "the program went on after its window closed");
            Assert.Throws<WebException>(() => new WebClient().DownloadString(url));
        }

        [Fact]
        public void ShowsThePageOnceItHasLoaded()
        {
            ManualResetEvent ended = Start("-m:" + Site, "-v:Test");
            Form window = WaitForWindow();
            Control browser = window.Controls[0];
            for (int i = 0; i < 300 && !browser.Visible; i++) Thread.Sleep(100);
            string title = window.Text;
            bool splash = window.BackgroundImage != null;
            Close(window);
            ended.WaitOne(10000);
            Assert.Equal("WelveVo /Test", title);
            Assert.False(splash, "the splash stayed");
            Assert.True(browser.Visible, "the browser stayed hidden");
        }
    }
}
