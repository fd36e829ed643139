/*
 * Starts a local ASP.NET host from the command line. Main first places gacutil.exe and the WebHost
 * assembly in the system folder, installing the assembly into the global assembly cache when its
 * cached file is absent. It then parses the -p:, -m:, -v: and -i: arguments, picks a port and runs
 * MainForm, which creates and starts the server. The server object comes back through a ref
 * argument, so the finally block can stop it once the form has been built.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Drawing;

namespace WebServer
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Stays null until MainForm's constructor sets it; the finally block tests it, so a
            // return or failure before then skips stopping.
            Object server = null;

            try
            {
                // Writes gacutil.exe and the WebHost assembly into the system folder first,
                // because SetupWebHostDll installs from exactly those paths. Without a Windows
                // system folder (Mono on Linux) this is passed over: the WebHost build installs
                // the assembly into Mono's GAC.
                if (Environment.SystemDirectory != "")
                {
                    InitLibrary();
                    if (!WebHostFileIsExists)
                    {
                        SetupWebHostDll();
                    }
                }
                // m counts -m: arguments; port 0 means no fixed port was given.
                int port = 0, m = 0;
                string virpath = "/", ppath = "", img = "";
                foreach (string arg in args)
                {
                    // An argument of exactly three characters gets "0", so a bare "-p:" means a
                    // random port. An argument shorter than three characters matches no prefix.
                    string value = "0";
                    if (arg.Length > 3)
                    {
                        value = arg.Substring(3, arg.Length - 3);
                    }

                    // Switches on the first three characters; for "-v:Test" the prefix is "-v:"
                    // and the value "Test" becomes "/Test". Unknown prefixes are ignored.
                    switch (arg.Length < 3 ? arg : arg.Substring(0, 3))
                    {
                        case "-p:":
                            // Port 0 passes both checks and leaves the choice to GetFreePort; any
                            // other value must lie in 8080 to 65535, so "-p:80" ends the program.
                            if (!int.TryParse(value, out port))
                            {
                                MessageBox.Show("-p参数错误，必须是数字！", "出错", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return;
                            }
                            else if (port != 0 && (port < 8080 || port > 65535))
                            {
                                MessageBox.Show("-p参数错误，端口号超出范围（8080~65535）！", "出错", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return;
                            }
                            break;
                        case "-m:":
                            // A repeated -m: overwrites the path, so the last one wins, while m
                            // still counts every occurrence.
                            ppath = value;
                            m++;
                            break;
                        case "-v:":
                            virpath = value.StartsWith("/") ? value : "/" + value;
                            break;
                        case "-i:":
                            img = value;
                            break;
                    }
                }

                // Shows usage and exits unless -m: appeared one to three times.
                if (m < 1 || m > 3)
                {
                    MessageBox.Show("用法：WelveVo.exe -m:物理路径 [-p:端口号] [-v:虚拟路径] [-i:背景图片]\r\n" +
                        "例如：WelveVo.exe -p:8080 -m:\"E:\\Test\\WebApp\"\r\n\r\n" +
                        "-m:\tASP.NET应用程序的物理路径\r\n" +
                        "-p:\t8080~65535之间的端口号码（默认随机端口号）\r\n" +
                        "-v:\t虚拟路径，例如：\"/Test\"（默认\"/\"）\r\n" +
                        "-i:\t背景图片", "帮助", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                else
                {
                    if (port == 0)
                    {
                        // Get a random unused port
                        port = GetFreePort();
                    }

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // The server is already running once this returns; the working-area size set
                    // next replaces the ClientSize from InitializeComponent.
                    MainForm mf = new MainForm(ref server, port, virpath, ppath);
                    mf.Width = SystemInformation.WorkingArea.Width;
                    mf.Height = SystemInformation.WorkingArea.Height;

                    // A missing or unreadable image is ignored, leaving the built-in splash
                    // background in place.
                    try
                    {
                        if (!string.IsNullOrEmpty(img))
                        {
                            mf.BackgroundImage = Image.FromFile(img);
                        }
                    }
                    catch
                    {
                    }

                    Application.Run(mf);
                }
            }
            catch (Exception err)
            {
                // Any failure, including server start or assembly setup, only shows its message
                // before the finally block runs.
                MessageBox.Show(err.Message);
            }
            finally
            {
                // Stop the server
                if (server != null)
                {
                    StopServer(server);
                }
            }
        }

        static void StopServer(Object _server) { ((Microsoft.VisualStudio.WebHost.Server)_server).Stop(); }

        /// <summary>
        /// Drops the last segment of the system directory, so C:\Windows\System32 gives C:\Windows.
        /// </summary>
        static string WindowsDirectory
        {
            get { string windir = Environment.SystemDirectory; return windir.Substring(0, windir.LastIndexOf("\\")); }
        }
        static string AssemblyDirectory { get { return WindowsDirectory + "\\assembly"; } }
        static string CurrentApplicationPath { get { return Directory.GetCurrentDirectory(); } }

        static bool WebHostFileIsExists
        {
            get { return File.Exists(AssemblyDirectory + "\\GAC_32\\WebDev.WebHost\\9.0.0.0__b03f5f7f11d50a3a\\WebDev.WebHost.dll"); }
        }

        /// <summary>
        /// Runs gacutil /i on the copied assembly without a window and waits for it to exit; the
        /// exit code and redirected output are not read.
        /// </summary>
        static void SetupWebHostDll()
        {
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = Environment.SystemDirectory + "\\gacutil.exe";
                p.StartInfo.Arguments = "/i " + Environment.SystemDirectory + "\\WebDev.WebHost.dll";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                p.WaitForExit();
                p.Close();
            }
            catch (Exception err)
            {
                throw err;
            }
        }
        /// <summary>
        /// Probes ports upward from 8080 by binding a listener on the loopback address and
        /// releasing it at once; the first port that binds is returned, e.g. 8080 if free, else
        /// 8081.
        /// </summary>
        static int GetFreePort()
        {
            // Returns a free port number between 8080 and 65535
            int port;
            IPAddress ip = IPAddress.Parse("127.0.0.1");
            for (port = 8080; port <= 65535; port++)
            {
                try
                {
                    TcpListener listen = new TcpListener(ip, port);
                    listen.Start();
                    listen.Stop();
                    break;
                }
                catch
                {
                }
            }
            return port;
        }

        /// <summary>
        /// Writes each embedded resource to the system directory only when no file exists there, so
        /// an existing copy is never replaced.
        /// </summary>
        static void InitLibrary()
        {
            string gacutilPath = Environment.SystemDirectory + "\\gacutil.exe";
            string whPath = Environment.SystemDirectory + "\\WebDev.WebHost.dll";
            if (!File.Exists(gacutilPath))
            {
                using (BinaryWriter bw = new BinaryWriter(File.Open(gacutilPath, FileMode.Create)))
                {
                    bw.Write(WebServer.Properties.Resources.gacutil);
                }
            }

            if (!File.Exists(whPath))
            {
                using (BinaryWriter bw = new BinaryWriter(File.Open(whPath, FileMode.Create)))
                {
                    bw.Write(WebServer.Properties.Resources.WebDev_WebHost);
                }
            }
        }
    }
}
