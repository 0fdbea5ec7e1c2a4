/*
 * Runs the launcher window. The login panel collects credentials, GameSession.Login exchanges them
 * for a session cookie, and OpenGame builds an embedded WebView2 that is limited to the session's
 * origin and carries that cookie. After a successful login the password is kept only as a
 * current-user ProtectedData blob in refreshSecret, so RefreshGame can sign in again without
 * asking; Logout wipes that blob and shows the login panel again. The busy flag keeps Login,
 * RefreshGame and ClearCookies from overlapping, and it blocks closing the window while one of
 * them runs. Zoom, fullscreen and Discord presence read and update shared form fields.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using DiscordRPC;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using Button=System.Windows.Forms.Button;

namespace GarbeZa
{
    public class Form1 : Form
    {
        /// <summary>
        /// ink is the background of every panel and of the WebView2, and it is also the text colour
        /// on the gold primary button.
        /// </summary>
        private readonly Color ink=Color.FromArgb(12,18,34), muted=Color.FromArgb(148,163,184), gold=Color.FromArgb(255,194,75);
        private Panel login, game, top;
        private TextBox username, password;
        private Label status, identity;
        private Button enter;
        private WebView2 player;
        private DiscordRpcClient discord;
        private JObject config;
        /// <summary>
        /// busy is true while a login or renewal is awaited. fullscreen selects which branch
        /// ToggleFullscreen takes next.
        /// </summary>
        private bool busy, fullscreen;
        /// <summary>
        /// Holds the window bounds saved on entering fullscreen so that leaving fullscreen can
        /// restore them.
        /// </summary>
        private Rectangle normalBounds;
        /// <summary>
        /// Holds the encrypted password, or null when no renewable session exists. Its bytes are
        /// zeroed before it is replaced or dropped.
        /// </summary>
        private byte[] refreshSecret;
        private string refreshUser;
        /// <summary>
        /// An offset added to 1 in the injected fit script. 0 means plain fit-to-window. ChangeZoom
        /// clamps it to [-0.6, 0.75], and each OpenGame resets it.
        /// </summary>
        private double zoom;

        public Form1()
        {
            Text="DorveRix Launcher v3.1"; StartPosition=FormStartPosition.CenterScreen; ClientSize=new Size(1120,720); MinimumSize=new Size(1000,680);
            BackColor=ink; ForeColor=Color.White; Font=new Font("Segoe UI",10f); Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // launcher.json must sit next to the executable and supply authEndpoint,
            // discordApplicationId and discordLogo. If it is missing or malformed, the constructor
            // throws, and Main logs the error and shows it.
            config=JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"launcher.json")));
            BuildLogin();
            // The game panel starts empty and hidden, and each OpenGame call fills it again.
            game=new Panel{Dock=DockStyle.Fill,Visible=false,BackColor=ink}; Controls.Add(game);
            // KeyPreview lets the form see F11 before the focused child does. OpenGame also adds
            // the same handler on the WebView2 control.
            KeyPreview=true; KeyDown+=(s,e)=>{ if(e.KeyCode==Keys.F11){ ToggleFullscreen(); e.Handled=true; } };
            // A close requested during an awaited login or renewal is cancelled. Otherwise the
            // browser and the Discord client are disposed.
            FormClosing+=(s,e)=>{ if(busy){ e.Cancel=true; return; } player?.Dispose(); discord?.Dispose(); };
            // Discord setup waits until the window is shown. If it fails, discord stays null and
            // presence updates do nothing.
            Shown+=(s,e)=>InitDiscord();
        }

        /// <summary>
        /// Creates a label, adds it to the parent and returns it, so that callers can keep status
        /// and identity and change their text later.
        /// </summary>
        private Label LabelAt(Control parent,string text,int x,int y,int width,int height,float size,Color color,bool bold=false)
        {
            var l=new Label{Text=text,Location=new Point(x,y),Size=new Size(width,height),ForeColor=color,BackColor=Color.Transparent,Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular)};
            parent.Controls.Add(l); return l;
        }

        /// <summary>
        /// The primary style uses a gold background, ink text and a larger font. The caller adds
        /// the button to a parent.
        /// </summary>
        private Button MakeButton(string text, Rectangle bounds, bool primary=false)
        {
            return new Button{Text=text,Bounds=bounds,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,BackColor=primary?gold:Color.FromArgb(28,39,60),ForeColor=primary?ink:Color.White,Font=new Font("Segoe UI",primary?13f:10f,FontStyle.Bold),TabStop=true,FlatAppearance={BorderSize=0}};
        }

        /// <summary>
        /// A panel that paints a gradient and faint decorative circles as its background. Double
        /// buffering keeps the painting from flickering on resize.
        /// </summary>
        private sealed class HeroPanel : Panel
        {
            public HeroPanel(){ DoubleBuffered=true; }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                using(var b=new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle,Color.FromArgb(39,62,99),Color.FromArgb(17,25,46),65f)) e.Graphics.FillRectangle(b,ClientRectangle);
                e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The ellipses are drawn at fixed coordinates that run past the panel edges and
                // are clipped there. An alpha of 28 keeps them faint.
                using(var p=new Pen(Color.FromArgb(28,255,205,98),2)){ e.Graphics.DrawEllipse(p,-170,140,710,710); e.Graphics.DrawEllipse(p,-100,220,560,560); }
                using(var sun=new SolidBrush(Color.FromArgb(25,255,194,75))) e.Graphics.FillEllipse(sun,385,-70,260,260);
            }
        }

        /// <summary>
        /// The hero panel is docked left at 535 pixels. The form panel is anchored top-right, so it
        /// follows the right edge when the window widens.
        /// </summary>
        private void BuildLogin()
        {
            login=new Panel{Dock=DockStyle.Fill,BackColor=ink};
            Controls.Add(login);
            var hero=new HeroPanel{Dock=DockStyle.Left,Width=535};
            login.Controls.Add(hero);
            var logo=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","logo.png");
            // Image.FromFile throws if the logo file is missing, and that stops the form from
            // being constructed.
            hero.Controls.Add(new PictureBox{Image=Image.FromFile(logo),SizeMode=PictureBoxSizeMode.Zoom,Bounds=new Rectangle(55,82,425,225),BackColor=Color.Transparent});
            LabelAt(hero,"BİR ATIŞ.\nBİNLERCE HİKÂYE.",55,355,440,122,32f,Color.White,true);
            LabelAt(hero,"Takımını kur. Açını ayarla.\nDorveRix dünyasında yerini al.",59,495,400,64,14f,Color.FromArgb(198,208,227));
            LabelAt(hero,"DORVERIX.EXAMPLE  /  WINDOWS",59,646,420,24,10f,gold,true);

            var form=new Panel{Size=new Size(370,540),Location=new Point(650,105),Anchor=AnchorStyles.Top|AnchorStyles.Right};
            login.Controls.Add(form);
            LabelAt(form,"OYUNA DÖN",0,0,370,24,10f,gold,true);
            LabelAt(form,"Hoş geldin!",0,43,370,52,29f,Color.White,true);
            LabelAt(form,"Hesabınla giriş yap, maceraya katıl.",0,105,370,36,11f,muted);
            LabelAt(form,"Kullanıcı adı",0,171,360,24,11f,Color.White,true);
            username=new TextBox{Bounds=new Rectangle(0,204,365,38),Font=new Font("Segoe UI",16f),BackColor=Color.FromArgb(26,37,57),ForeColor=Color.White,BorderStyle=BorderStyle.FixedSingle,MaxLength=100,TabIndex=0,AccessibleName="Kullanıcı adı"};
            form.Controls.Add(username);
            LabelAt(form,"Şifre",0,268,360,24,11f,Color.White,true);
            password=new TextBox{Bounds=new Rectangle(0,302,365,38),Font=username.Font,BackColor=username.BackColor,ForeColor=Color.White,BorderStyle=BorderStyle.FixedSingle,UseSystemPasswordChar=true,MaxLength=200,TabIndex=1,AccessibleName="Şifre"};
            form.Controls.Add(password);
            enter=MakeButton("OYUNA GİR   →",new Rectangle(0,380,365,58),true);
            enter.TabIndex=2; enter.Click+=async(s,e)=>await Login();
            form.Controls.Add(enter);
            // Pressing Enter in either text box triggers Login through the enter button.
            AcceptButton=enter;
            status=LabelAt(form,"Şifren bu bilgisayarda kaydedilmez.",0,461,365,70,10f,muted);
        }

        private async System.Threading.Tasks.Task Login()
        {
            // Guards against a second submission while one is still awaited.
            if(busy) return;
            // The username must contain a non-whitespace character and is trimmed before it is
            // sent. The password only has to be non-empty and is sent exactly as typed.
            if(string.IsNullOrWhiteSpace(username.Text)||password.Text.Length==0){status.Text="Kullanıcı adını ve şifreni yaz.";return;}
            busy=true; enter.Enabled=false; username.Enabled=password.Enabled=false; status.ForeColor=muted; status.Text="Hesabın doğrulanıyor…";
            try
            {
                var session=await GameSession.Login(username.Text.Trim(),password.Text,(string)config["authEndpoint"]);
                // The renewal user is recorded only after the server has accepted the credentials.
                refreshUser=username.Text.Trim();
                if(refreshSecret!=null) Array.Clear(refreshSecret,0,refreshSecret.Length);
                // The plain UTF-8 copy is zeroed in the finally block even if Protect throws.
                byte[] secret=Encoding.UTF8.GetBytes(password.Text);
                try{ refreshSecret=ProtectedData.Protect(secret,null,DataProtectionScope.CurrentUser); }
                finally{ Array.Clear(secret,0,secret.Length); }
                password.Clear();
                // Failures in OpenGame reach the catch below. OpenGame itself logs out first,
                // which clears the blob that was just stored.
                await OpenGame(session);
            }
            catch(Exception ex){ ShowError(ex); }
            finally{ busy=false; enter.Enabled=true; username.Enabled=password.Enabled=true; }
        }

        /// <summary>
        /// InvalidOperationException messages are written for the user, and GameSession and
        /// OpenGame throw them on purpose. Any other exception, such as a network error or a
        /// timeout, gets the generic connection message. The log records only a UTC timestamp and
        /// the exception type name.
        /// </summary>
        private void ShowError(Exception ex)
        {
            status.ForeColor=Color.FromArgb(255,148,136);
            status.Text=ex is InvalidOperationException?ex.Message:"Bağlantı kurulamadı. İnternet bağlantını kontrol edip tekrar dene.";
            SafeDiagnostics.Append(Path.Combine(Program.GetInstanceDataPath(),"launcher-status.log"),DateTime.UtcNow.ToString("O")+" "+ex.GetType().Name+Environment.NewLine);
        }

        /// <summary>
        /// Rebuilds the whole game view for a session, tearing down any earlier browser and toolbar
        /// first. This lets RefreshGame reuse it to replace a running game.
        /// </summary>
        private async System.Threading.Tasks.Task OpenGame(GameSession session)
        {
            status.Text="Oyun dosyaları hazırlanıyor…";
            zoom=0;
            player?.Dispose(); player=null;
            top?.Dispose();
            // Also removes a loading label left over from an earlier run.
            game.Controls.Clear();
            player=new WebView2{Dock=DockStyle.Fill,DefaultBackgroundColor=ink};
            game.Controls.Add(player);

            top=new Panel{Dock=DockStyle.Top,Height=48,BackColor=Color.FromArgb(18,27,45)};
            identity=LabelAt(top,"DORVERIX  /  "+session.Nickname,12,12,250,28,10f,gold,true);
            // The buttons need 78+100+83+83+64+125+91 = 624 pixels plus 7×3 pixels of margin,
            // which is 645 and fits within 708, so WrapContents=false never clips them.
            var actions=new FlowLayoutPanel{Dock=DockStyle.Right,Width=708,WrapContents=false,Padding=new Padding(0,7,0,0),BackColor=top.BackColor};
            top.Controls.Add(actions);
            Action<string,int,EventHandler> add=(label,width,handler)=>{
                var b=MakeButton(label,new Rectangle(0,0,width,34));
                b.Margin=new Padding(3,0,0,0); b.Click+=handler; actions.Controls.Add(b);
            };
            add("Yenile",78,async(s,e)=>await RefreshGame());
            add("Tam ekran",100,(s,e)=>ToggleFullscreen());
            add("Büyüt +",83,(s,e)=>ChangeZoom(.15));
            add("Küçült −",83,(s,e)=>ChangeZoom(-.15));
            add("%100",64,(s,e)=>{zoom=0;ApplyZoom();});
            add("Önbelleği yenile",125,async(s,e)=>await ClearCookies());
            add("Çıkış yap",91,(s,e)=>{if(MessageBox.Show("Oyundan çıkılsın mı?","DorveRix",MessageBoxButtons.YesNo)==DialogResult.Yes)Logout();});
            // The toolbar is added after the Fill-docked player, so docking gives it the 48-pixel
            // top strip first and the player fills the rest.
            game.Controls.Add(top);

            // This label covers the player until the first navigation completes.
            var starting=LabelAt(game,"Oyun yükleniyor…",20,80,700,50,20f,gold,true);
            starting.BringToFront();
            // The panels are swapped before the awaits, so the loading state is visible while
            // WebView2 starts.
            login.Visible=false; game.Visible=true; game.BringToFront();
            try
            {
                // Each process gets its own user data folder, so cookies and cache are never
                // shared between launcher runs.
                var environment=await CoreWebView2Environment.CreateAsync(null,Path.Combine(Program.GetInstanceDataPath(),"Html5"));
                await player.EnsureCoreWebView2Async(environment);
                var core=player.CoreWebView2;
                core.Settings.AreDevToolsEnabled=false; core.Settings.AreDefaultContextMenusEnabled=false;
                core.Settings.IsStatusBarEnabled=false; core.Settings.IsPasswordAutosaveEnabled=false; core.Settings.IsGeneralAutofillEnabled=false;
                // Every permission request, such as camera or notifications, is denied.
                core.PermissionRequested+=(sender,e)=>e.State=CoreWebView2PermissionState.Deny;
                core.NavigationStarting+=(sender,e)=>{
                    Uri u;
                    if(!Uri.TryCreate(e.Uri,UriKind.Absolute,out u)||u.Scheme!="https"||u.GetLeftPart(UriPartial.Authority)!=session.Origin||(u.AbsolutePath!="/html5-entry.php"&&!u.AbsolutePath.StartsWith("/s3/"))){e.Cancel=true;BeginInvoke((Action)(()=>{Logout();status.Text="Oturum kapandı. Yeniden giriş yapabilirsin.";}));}
                };
                // Marking the request handled without supplying a window means no popup opens.
                core.NewWindowRequested+=(sender,e)=>e.Handled=true;
                // The first successful completion removes the label. A failure before it writes the
                // error into the label, which stays over the player; a later one goes to status.
                core.NavigationCompleted+=(sender,e)=>{ if(!e.IsSuccess)(starting.IsDisposed?status:starting).Text="Oyun bağlantısı kurulamadı."; else if(!starting.IsDisposed)starting.Dispose(); };
                // A failed browser process returns the user to the login screen, and BeginInvoke
                // keeps the disposal outside the event.
                core.ProcessFailed+=(sender,e)=>{BeginInvoke((Action)(()=>{Logout();status.Text="Oyun ekranı kapandı. Tekrar giriş yapabilirsin."; }));};
                // This copies the session cookie that HttpClient captured into the WebView2
                // profile, for the origin's host and path "/", so the embedded page is already
                // signed in.
                var cookie=core.CookieManager.CreateCookie(session.CookieName,session.SessionCookie,new Uri(session.Origin).Host,"/");
                cookie.IsSecure=true; cookie.IsHttpOnly=true; core.CookieManager.AddOrUpdateCookie(cookie);
                // The form's copy of the cookie value is dropped once the browser holds it.
                session.SessionCookie=null;
                // The script runs in every new document but only styles pages that contain
                // #game-shell. It scales the 1000×600 stage to fit the window, multiplies by
                // 1+zoom, and centres it. For example, a 1500×900 window with zoom 0.15 gives fit
                // = 1.5×1.15 = 1.725, left = (1500−1725)/2 = −112.5 and top = (900−1035)/2 =
                // −67.5. It is registered before Navigate so that it also applies to the first
                // page.
                await core.AddScriptToExecuteOnDocumentCreatedAsync("document.addEventListener('DOMContentLoaded',()=>{if(!document.getElementById('game-shell'))return;const css=document.createElement('style');css.textContent='html.embedded-player,html.embedded-player body{width:100vw!important;height:100vh!important;overflow:hidden!important} .embedded-player #game-shell{position:absolute!important;transform-origin:0 0!important}';document.head.append(css);window.kokoLauncherFit=()=>{const shell=document.getElementById('game-shell');if(!shell)return;const fit=Math.min(innerWidth/1000,innerHeight/600)*(1+(window.kokoLauncherZoom||0));shell.style.transform='scale('+fit+')';shell.style.left=((innerWidth-1000*fit)/2)+'px';shell.style.top=((innerHeight-600*fit)/2)+'px';};addEventListener('resize',window.kokoLauncherFit);window.kokoLauncherFit();});");
                player.KeyDown+=(sender,e)=>{if(e.KeyCode==Keys.F11){e.Handled=true;ToggleFullscreen();}};
                core.Navigate(session.Origin+"/html5-entry.php?embedded=1");
                Text="DorveRix v3.1 · "+session.Nickname;
                SetPresence(session.Nickname+" · Oyunda");
            }
            catch(WebView2RuntimeNotFoundException)
            {
                Logout();
                throw new InvalidOperationException("Microsoft WebView2 gerekli. /indir sayfasındaki Microsoft bağlantısından kurup yeniden dene.");
            }
            catch{ Logout(); throw; }
        }

        /// <summary>
        /// The zoom is clamped to [-0.6, 0.75]. For example, 0.7+0.15 gives 0.75, and repeated
        /// zooming out stops at a scale factor of 0.4.
        /// </summary>
        private void ChangeZoom(double delta)
        {
            zoom=Math.Max(-.6,Math.Min(.75,zoom+delta));
            ApplyZoom();
        }

        private void ApplyZoom()
        {
            // The invariant culture always writes the decimal point as ".", so JavaScript never
            // receives "0,15". The fit call is skipped on pages where the script never defined it.
            if(player?.CoreWebView2!=null) player.CoreWebView2.ExecuteScriptAsync("window.kokoLauncherZoom="+zoom.ToString(System.Globalization.CultureInfo.InvariantCulture)+";if(window.kokoLauncherFit)window.kokoLauncherFit();");
        }

        /// <summary>
        /// Renewal needs the stored secret. Any failure logs out and then reports the error.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshGame()
        {
            if(busy)return;
            if(refreshSecret==null){Logout();status.Text="Yenilemek için tekrar giriş yap.";return;}
            if(MessageBox.Show("Oyun yeniden bağlanacak. Devam edilsin mi?","DorveRix",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
            // OpenGame replaces top during renewal, so the finally block re-enables whichever
            // toolbar exists at that point.
            busy=true; top.Enabled=false;
            try{ await RenewSession(); }
            catch(Exception ex){ Logout(); ShowError(ex); }
            finally{ busy=false; if(top!=null)top.Enabled=true; }
        }

        private async System.Threading.Tasks.Task RenewSession()
        {
            // Decrypting works only for the same Windows user that encrypted the blob. The
            // decrypted bytes are zeroed in the finally block.
            byte[] clear=ProtectedData.Unprotect(refreshSecret,null,DataProtectionScope.CurrentUser);
            try
            {
                var session=await GameSession.Login(refreshUser,Encoding.UTF8.GetString(clear),(string)config["authEndpoint"]);
                await OpenGame(session);
            }
            finally{ Array.Clear(clear,0,clear.Length); }
        }

        /// <summary>
        /// Deletes the cookies in the current per-instance profile, then logs out, which disposes
        /// that browser.
        /// </summary>
        private async System.Threading.Tasks.Task ClearCookies()
        {
            if(busy)return;
            if(MessageBox.Show("DorveRix çerezleri silinecek ve giriş ekranına dönülecek. Devam edilsin mi?","DorveRix",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
            try{ player?.CoreWebView2?.CookieManager.DeleteAllCookies(); Logout(); status.Text="Çerezler silindi. Tekrar giriş yapabilirsin."; }
            catch(Exception){ MessageBox.Show("Çerezler silinemedi. Tekrar dene.","DorveRix"); }
        }

        /// <summary>
        /// Disposes the browser, shows the login panel and wipes the renewal secret and user, so
        /// RefreshGame then requires a new login.
        /// </summary>
        private void Logout()
        {
            player?.Dispose(); player=null;
            game.Visible=false; login.Visible=true; login.BringToFront();
            if(refreshSecret!=null) Array.Clear(refreshSecret,0,refreshSecret.Length);
            refreshSecret=null; refreshUser=null;
            password.Clear(); status.Text="Tekrar görüşmek üzere!"; Text="DorveRix Launcher v3.1";
            SetPresence("Giriş ekranında");
        }

        private void InitDiscord()
        {
            // Any failure leaves discord null, which makes SetPresence do nothing.
            try{ discord=new DiscordRpcClient((string)config["discordApplicationId"]); discord.Initialize(); SetPresence("Giriş ekranında"); }
            catch{ discord=null; }
        }

        private void SetPresence(string state)
        {
            // Presence errors are ignored. Each state change restarts the elapsed-time timestamp.
            try{discord?.SetPresence(new RichPresence{Details="dorverix.example",State=state,Timestamps=Timestamps.Now,Assets=new Assets{LargeImageKey=(string)config["discordLogo"],LargeImageText="DorveRix"}});}catch{}
        }

        private void ToggleFullscreen()
        {
            if(!fullscreen)
            {
                // The window state is set to Normal first so that a maximized window accepts the
                // explicit bounds. The window then covers the whole screen it is on.
                normalBounds=Bounds; FormBorderStyle=FormBorderStyle.None; WindowState=FormWindowState.Normal;
                Bounds=Screen.FromControl(this).Bounds;
            }
            else
            {
                // Restores the border and the saved bounds. A window that was maximized before
                // comes back as a normal window with those bounds.
                FormBorderStyle=FormBorderStyle.Sizable; Bounds=normalBounds;
            }
            fullscreen=!fullscreen;
        }
    }
}
