/*
 * Hosts an ASP.NET application in a window. The constructor starts the development web server and
 * builds its URL. Load sends a hidden browser to that URL. The first completed document swaps the
 * splash background for the now-visible page.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WebServer
{
    public class MainForm : Form
    {
        IContainer components;

        string m_url;
        WebBrowser webBrowser1;

        protected override void Dispose(Boolean disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.webBrowser1 = new WebBrowser();

            this.SuspendLayout();

            this.webBrowser1.AllowWebBrowserDrop = false;
            this.webBrowser1.Dock = DockStyle.Fill;
            this.webBrowser1.IsWebBrowserContextMenuEnabled = false;
            this.webBrowser1.Location = new Point(0, 0);
            this.webBrowser1.MinimumSize = new Size(20, 20);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.Size = new Size(792, 566);
            this.webBrowser1.TabIndex = 2;
            this.webBrowser1.Visible = false;
            this.webBrowser1.WebBrowserShortcutsEnabled = false;
            this.webBrowser1.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(this.webBrowser1_DocumentCompleted);

            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.BackgroundImage = WebServer.Properties.Resources.startbk;
            this.BackgroundImageLayout = ImageLayout.Center;
            this.ClientSize = new Size(792, 566);
            this.Controls.Add(this.webBrowser1);
            this.MinimumSize = new Size(800, 600);
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "程序加载中...";
            this.Load += new System.EventHandler(this.MainForm_Load);

            this.ResumeLayout(false);
        }

        /// <summary>
        /// Assigns the server through the ref parameter before starting it, so the caller holds it
        /// for stopping even if Start throws; port 8080 with path "/Test" gives localhost:8080
        /// followed by /Test.
        /// </summary>
        public MainForm(ref Object _server, Int32 _port, String _virpath, String _ppath)
        {
            InitializeComponent();

            // Create the server
            _server = new Microsoft.VisualStudio.WebHost.Server(_port, _virpath, _ppath);

            // Start the server
            ((Microsoft.VisualStudio.WebHost.Server)_server).Start();
            m_url = string.Format("http://localhost:{0}{1}", _port, _virpath);
        }

        private void MainForm_Load(object sender, EventArgs e) { webBrowser1.Url = new Uri(m_url); }

        private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // Disposes the splash as it leaves, which releases its image file.
            using (Image splash = this.BackgroundImage) this.BackgroundImage = null;
            this.Text = webBrowser1.Document.Title;
            webBrowser1.Visible = true;
        }
    }
}
