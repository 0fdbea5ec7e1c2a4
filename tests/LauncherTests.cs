/*
 * Form1 driven as a user drives it, on one shared UI thread under Xvfb: text boxes by their
 * AccessibleName, buttons by their text, the confirmations answered Yes. The stand-in server and
 * the Discord stand-in of stubs/with-stubs.sh are read back from their logs in XDG_RUNTIME_DIR.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using GarbeZa;
using Xunit;

namespace GarbeZa.Tests
{
    /// <summary>
    /// Every test drives a real Form1 through OnForm on the one UI thread below, and checks results
    /// against log files that other tests also append to, so each test reads only the part a log
    /// gained after its own starting offset.
    /// </summary>
    public class LauncherTests
    {
        /// <summary>
        /// Folder that holds server.log and discord.log; Log combines file names with it.
        /// </summary>
        private static readonly string Stubs=Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR")??"";

        /// <summary>
        /// Mono's WinForms hands every await back to the first UI thread, so all forms run on one.
        /// </summary>
        private static readonly BlockingCollection<Action> Ui=StartUi();

        /// <summary>
        /// Starts one background STA thread that runs queued jobs one at a time in order, so the
        /// forms of every test share that thread; IsBackground keeps it from holding the test
        /// process open.
        /// </summary>
        private static BlockingCollection<Action> StartUi()
        {
            var work=new BlockingCollection<Action>();
            var thread=new Thread(()=>{ foreach(var job in work.GetConsumingEnumerable()) job(); }){IsBackground=true};
            thread.SetApartmentState(ApartmentState.STA); thread.Start();
            return work;
        }

        /// <summary>
        /// Queues a job that creates, shows and hands a Form1 to the body on the UI thread, then
        /// closes it, while the test thread blocks on the event until the job is done; an exception
        /// thrown by the body is carried back and rethrown here.
        /// </summary>
        private static void OnForm(Action<Form1> body)
        {
            Exception error=null;
            using(var done=new ManualResetEventSlim())
            {
                Ui.Add(()=>{
                    var form=new Form1();
                    try{ form.Show(); body(form); }
                    catch(Exception ex){ error=ex; }
                    finally{ Until(()=>{ form.Close(); return form.IsDisposed; }); done.Set(); }
                });
                // Wait has no timeout of its own; Until's 30-second limit in the job is what
                // bounds it.
                done.Wait();
            }
            // Rethrowing through ExceptionDispatchInfo keeps the stack trace of the failed
            // assertion inside the body.
            if(error!=null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Polls the condition every 10 ms and pumps messages with DoEvents in between, so the
        /// form's awaits, which continue on this same thread, can run; the test fails after 30
        /// seconds.
        /// </summary>
        private static void Until(Func<bool> done)
        {
            var end=DateTime.UtcNow.AddSeconds(30);
            while(!done()){ Assert.True(DateTime.UtcNow<end,"zaman aşımı"); Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>
        /// Depth-first search in Controls order that returns the first match, or null when no
        /// control matches.
        /// </summary>
        private static T Find<T>(Control root,Func<T,bool> match) where T:Control
        {
            foreach(Control child in root.Controls)
            {
                var found=child is T&&match((T)child)?(T)child:Find(child,match);
                if(found!=null) return found;
            }
            return null;
        }

        /// <summary>
        /// Only visible controls count, so buttons and labels of the screen that is not showing are
        /// skipped.
        /// </summary>
        private static Button ButtonOf(Form1 form,string text){ return Find<Button>(form,b=>b.Text==text&&b.Visible); }
        private static bool Shows(Form1 form,string text){ return Find<Label>(form,l=>l.Text==text&&l.Visible)!=null; }
        /// <summary>
        /// Reads the whole file on every call; tests take Length before acting and Substring from
        /// it afterwards.
        /// </summary>
        private static string Log(string name){ return File.ReadAllText(Path.Combine(Stubs,name)); }

        /// <summary>
        /// Fills the two boxes found by AccessibleName and clicks the login button without waiting
        /// for the result.
        /// </summary>
        private static void Type(Form1 form,string user,string password)
        {
            Find<TextBox>(form,t=>t.AccessibleName=="Kullanıcı adı").Text=user;
            Find<TextBox>(form,t=>t.AccessibleName=="Şifre").Text=password;
            ButtonOf(form,"OYUNA GİR   →").PerformClick();
        }

        /// <summary>
        /// Waits until the title carries the nickname and the Yenile button exists, which happens
        /// only after a successful login.
        /// </summary>
        private static void LogIn(Form1 form)
        {
            Type(form,"ali","gizli123");
            Until(()=>form.Text=="DorveRix v3.1 · AliKaptan"&&ButtonOf(form,"Yenile")!=null);
        }

        /// <summary>Clicks a toolbar button and answers Yes to the MessageBox that it opens.</summary>
        private static void ClickAndConfirm(Form1 form,string text)
        {
            // The timer is started before the click because PerformClick blocks inside the
            // MessageBox's modal loop; Tick still runs in that loop, finds the modal form, answers
            // Yes and disposes the timer so only the first box is answered.
            var timer=new System.Windows.Forms.Timer{Interval=50};
            timer.Tick+=(s,e)=>{ var box=Application.OpenForms.Cast<Form>().FirstOrDefault(f=>f.Modal); if(box!=null){ timer.Dispose(); box.DialogResult=DialogResult.Yes; } };
            timer.Start();
            ButtonOf(form,text).PerformClick();
        }

        /// <summary>
        /// Reads a private instance field by reflection; a wrong name makes GetField return null
        /// and GetValue throw.
        /// </summary>
        private static object Field(Form1 form,string name){ return typeof(Form1).GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(form); }

        [Fact]
        public void EmptyFieldsAreAskedFor()
        {
            // A blank user name and an empty password must both be caught before any request is
            // made.
            OnForm(form=>{ Type(form,"  ",""); Assert.True(Shows(form,"Kullanıcı adını ve şifreni yaz.")); });
        }

        [Fact]
        public void FailedLoginShowsTheErrorAndLogsIt()
        {
            // Counting lines before and after checks that the failed login added exactly one
            // entry.
            string log=Path.Combine(Program.GetInstanceDataPath(),"launcher-status.log");
            int before=File.Exists(log)?File.ReadAllLines(log).Length:0;
            OnForm(form=>{ Type(form,"ali","yanlis"); Until(()=>Shows(form,"Kullanıcı adı veya şifre hatalı.")); });
            Assert.Equal(before+1,File.ReadAllLines(log).Length);
        }

        [Fact]
        public void LoginOpensTheGameWithTheSessionCookie()
        {
            int seen=Log("server.log").Length;
            OnForm(form=>{
                LogIn(form);
                Until(()=>Log("server.log").Substring(seen).Contains("GET dorverix.example /html5-entry.php known"));
                Assert.False(Find<TextBox>(form,t=>t.AccessibleName=="Kullanıcı adı").Visible);
            });
        }

        [Fact]
        public void UnknownSessionEndsOnTheLoginScreen()
        {
            OnForm(form=>{
                // Calls the private OpenGame directly with a session cookie the server does not
                // know, without logging in first.
                typeof(Form1).GetMethod("OpenGame",BindingFlags.NonPublic|BindingFlags.Instance).Invoke(form,new object[]{new GameSession{User="ali",Nickname="AliKaptan",Origin="https://dorverix.example",CookieName="PHPSESSID",SessionCookie="bilinmiyor"}});
                Until(()=>Shows(form,"Oturum kapandı. Yeniden giriş yapabilirsin."));
            });
        }

        [Fact]
        public void ZoomStaysWithinItsBounds()
        {
            // ExecuteScriptAsync of the WebView2 in this build writes each script to standard
            // output, so the last line captured is the last zoom script sent.
            var output=new StringWriter(); var console=Console.Out;
            Console.SetOut(output);
            try
            {
                OnForm(form=>{
                    LogIn(form);
                    // Seven clicks up and twelve down go past each limit; the final script must
                    // still carry 0.75 and then -0.6.
                    for(int i=0;i<7;i++) ButtonOf(form,"Büyüt +").PerformClick();
                    Assert.EndsWith("window.kokoLauncherZoom=0.75;if(window.kokoLauncherFit)window.kokoLauncherFit();",output.ToString().TrimEnd());
                    for(int i=0;i<12;i++) ButtonOf(form,"Küçült −").PerformClick();
                    Assert.EndsWith("window.kokoLauncherZoom=-0.6;if(window.kokoLauncherFit)window.kokoLauncherFit();",output.ToString().TrimEnd());
                });
            }
            finally{ Console.SetOut(console); }
        }

        [Fact]
        public void FullscreenCoversTheScreenAndGivesTheBoundsBack()
        {
            OnForm(form=>{
                LogIn(form);
                // Bounds are saved before fullscreen so the second click can be checked to restore
                // them exactly.
                var bounds=form.Bounds;
                ButtonOf(form,"Tam ekran").PerformClick();
                Assert.Equal(Screen.FromControl(form).Bounds,form.Bounds); Assert.Equal(FormBorderStyle.None,form.FormBorderStyle);
                ButtonOf(form,"Tam ekran").PerformClick();
                Assert.Equal(bounds,form.Bounds); Assert.Equal(FormBorderStyle.Sizable,form.FormBorderStyle);
            });
        }

        [Fact]
        public void RenewalSignsInAgainWithTheStoredSecret()
        {
            OnForm(form=>{
                LogIn(form);
                // The offset is taken after LogIn so that the login's own POST is not counted.
                int seen=Log("server.log").Length;
                ClickAndConfirm(form,"Yenile");
                // The ?. lets the wait go on while the Yenile button is missing, until a new POST
                // appears and the button is enabled again.
                Until(()=>Log("server.log").Substring(seen).Contains("POST dorverix.example /api/login.php")&&ButtonOf(form,"Yenile")?.Enabled==true);
                Assert.Equal("DorveRix v3.1 · AliKaptan",form.Text);
            });
        }

        [Fact]
        public void ClearingCookiesReturnsToLogin()
        {
            OnForm(form=>{ LogIn(form); ClickAndConfirm(form,"Önbelleği yenile"); Until(()=>Shows(form,"Çerezler silindi. Tekrar giriş yapabilirsin.")); });
        }

        [Fact]
        public void LogoutWipesTheSecretAndShowsLogin()
        {
            OnForm(form=>{
                LogIn(form);
                Assert.NotNull(Field(form,"refreshSecret"));
                ClickAndConfirm(form,"Çıkış yap");
                Until(()=>Shows(form,"Tekrar görüşmek üzere!"));
                Assert.Null(Field(form,"refreshSecret")); Assert.True(Find<TextBox>(form,t=>t.AccessibleName=="Kullanıcı adı").Visible);
            });
        }

        [Fact]
        public void PresenceFollowsTheGame()
        {
            // Both waits search only what discord.log gained after this offset.
            int seen=Log("discord.log").Length;
            OnForm(form=>{
                Until(()=>Log("discord.log").Substring(seen).Contains("dorverix.example | Giriş ekranında"));
                LogIn(form);
                Until(()=>Log("discord.log").Substring(seen).Contains("dorverix.example | AliKaptan · Oyunda"));
            });
        }

        [Fact]
        public void ClosingWhileLoggingInIsCancelled()
        {
            // Close while the login is pending must not dispose the form; the login still finishes
            // and the game screen appears.
            OnForm(form=>{ Type(form,"ali","gizli123"); form.Close(); Assert.False(form.IsDisposed); Until(()=>ButtonOf(form,"Yenile")!=null); });
        }
    }
}
