// Stand-in for the WebKit engine that Mono's WebBrowser loads with MONO_BROWSER_ENGINE=webkit (Debian ships
// none). It draws nothing: it fetches the page, takes its <title> and raises the load events.
using System;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser
    {
        string url, title;

        public WebBrowser()
        {
            Navigation = (INavigation)new Member(typeof(INavigation), this).GetTransparentProxy();
            Document = (IDocument)new Member(typeof(IDocument), this).GetTransparentProxy();
        }

        void Go(string address)
        {
            LoadStarted?.Invoke(this, new LoadStartedEventArgs(address, null));
            SynchronizationContext ui = SynchronizationContext.Current;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string html = "";
                try { html = new WebClient { Encoding = Encoding.UTF8 }.DownloadString(address); }
                catch (WebException) { }
                ui.Post(delegate
                {
                    url = address;
                    title = WebUtility.HtmlDecode(Regex.Match(html, "<title[^>]*>(.*?)</title>",
                        RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value.Trim());
                    LoadCommited?.Invoke(this, new LoadCommitedEventArgs(address));
                    LoadFinished?.Invoke(this, new LoadFinishedEventArgs(address));
                }, null);
            });
        }

        // Navigation and Document: Go(url) navigates, Title and Url tell the page; all else returns its default.
        class Member : RealProxy
        {
            readonly WebBrowser browser;

            public Member(Type type, WebBrowser browser) : base(type) { this.browser = browser; }

            public override IMessage Invoke(IMessage message)
            {
                IMethodCallMessage call = (IMethodCallMessage)message;
                Type type = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType;
                object value = type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
                if (call.MethodName == "Go" && call.Args[0] is string) browser.Go((string)call.Args[0]);
                if (call.MethodName == "get_Title") value = browser.title;
                if (call.MethodName == "get_Url") value = browser.url;
                return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
            }
        }

        public INavigation Navigation { get; }
        public IDocument Document { get; }
        public IWindow Window { get { return null; } }
        public bool Initialized { get { return true; } }
        public bool Offline { get; set; }
        public bool ScrollbarsEnabled { get; set; }
        public bool Load(IntPtr handle, int width, int height) { return true; }
        public void Shutdown() { }
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        public void Activate() { }
        public void Deactivate() { }
        public void Resize(int width, int height) { }
        public void Render(byte[] data) { }
        public void Render(string html) { }
        public void Render(string html, string uri, string contentType) { }
        public void ExecuteScript(string script) { }

        public event NodeEventHandler KeyDown, KeyPress, KeyUp, MouseClick, MouseDoubleClick, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseUp;
        public event EventHandler Focus;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event AlertEventHandler Alert;
        public event LoadStartedEventHandler LoadStarted;
        public event LoadCommitedEventHandler LoadCommited;
        public event ProgressChangedEventHandler ProgressChanged;
        public event LoadFinishedEventHandler LoadFinished;
        public event StatusChangedEventHandler StatusChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event ContextMenuEventHandler ContextMenuShown;
        public event NavigationRequestedEventHandler NavigationRequested;
    }
}
