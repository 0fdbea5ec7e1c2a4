/*
 * Stand-in for the Microsoft.Web.WebView2 package, compiled into the launcher in its place off
 * Windows, where no WebView2 runtime exists. It is no browser: Navigate fetches the address with
 * HttpClient, sending the cookies of its CookieManager and following each redirect through
 * NavigationStarting again, then shows the address and the page's text. It runs no JavaScript:
 * each script it is given is written to standard output on a line of its own. Only the members
 * that Form1 calls are here.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public class WebView2RuntimeNotFoundException : Exception { }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>Makes the user data folder; no browser process is started.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder=null,string userDataFolder=null)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Cookie
    {
        internal Cookie Cookie;
        public bool IsSecure { get { return Cookie.Secure; } set { Cookie.Secure=value; } }
        public bool IsHttpOnly { get { return Cookie.HttpOnly; } set { Cookie.HttpOnly=value; } }
    }

    /// <summary>Keeps the profile's cookies in a CookieContainer that every navigation uses.</summary>
    public class CoreWebView2CookieManager
    {
        internal CookieContainer Jar=new CookieContainer();
        public CoreWebView2Cookie CreateCookie(string name,string value,string domain,string path){ return new CoreWebView2Cookie{Cookie=new Cookie(name,value,path,domain)}; }
        public void AddOrUpdateCookie(CoreWebView2Cookie cookie){ Jar.Add(cookie.Cookie); }
        public void DeleteAllCookies(){ Jar=new CookieContainer(); }
    }

    public class CoreWebView2
    {
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 view;
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        internal CoreWebView2(Microsoft.Web.WebView2.WinForms.WebView2 owner){ view=owner; }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript){ Console.WriteLine(javaScript); return Task.FromResult(Guid.NewGuid().ToString("N")); }

        public Task<string> ExecuteScriptAsync(string javaScript){ Console.WriteLine(javaScript); return Task.FromResult("null"); }

        /// <summary>
        /// Each address, the first and every redirect target, raises NavigationStarting; a
        /// cancelled one ends the navigation. The continuations run on the caller's (UI) thread,
        /// and nothing is raised once the control is disposed.
        /// </summary>
        public async void Navigate(string uri)
        {
            while(!view.IsDisposed)
            {
                var starting=new CoreWebView2NavigationStartingEventArgs{Uri=uri};
                NavigationStarting?.Invoke(this,starting);
                if(starting.Cancel) return;
                bool ok; string text;
                try
                {
                    using(var handler=new HttpClientHandler{AllowAutoRedirect=false,CookieContainer=CookieManager.Jar})
                    using(var client=new HttpClient(handler))
                    using(var response=await client.GetAsync(uri))
                    {
                        if((int)response.StatusCode/100==3&&response.Headers.Location!=null){ uri=new Uri(new Uri(uri),response.Headers.Location).AbsoluteUri; continue; }
                        ok=response.IsSuccessStatusCode; text=await response.Content.ReadAsStringAsync();
                    }
                }
                catch(Exception ex){ ok=false; text=ex.Message; }
                if(view.IsDisposed) return;
                view.Text=uri+"\n\n"+WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(text,"<(script|style)[^>]*>.*?</\\1>|<[^>]+>"," ",RegexOptions.Singleline|RegexOptions.IgnoreCase),"[ \t]*\n\\s*","\n")).Trim();
                view.Invalidate();
                NavigationCompleted?.Invoke(this,new CoreWebView2NavigationCompletedEventArgs{IsSuccess=ok});
                return;
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>The control draws its Text: the address and the text of the page it holds.</summary>
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor=value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public WebView2(){ ForeColor=Color.White; SetStyle(ControlStyles.ResizeRedraw,true); }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment=null)
        {
            if(CoreWebView2==null) CoreWebView2=new CoreWebView2(this);
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics,Text,Font,new Rectangle(20,20,Width-40,Height-40),ForeColor,TextFormatFlags.WordBreak);
        }
    }
}
