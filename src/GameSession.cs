/*
 * Sends the HTTPS login request and turns the server's JSON reply and session cookie into a
 * GameSession. Login checks the endpoint, posts the credentials as JSON, passes the body to Parse,
 * then sets Origin and CookieName from the endpoint and reads the cookie that the handler
 * captured. OpenGame later copies that cookie into the browser and clears SessionCookie.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GarbeZa
{
    internal sealed class GameSession
    {
        internal string User;
        internal string Nickname;
        internal string SessionCookie;
        internal string Origin;
        internal string CookieName;

        internal static GameSession Parse(string json)
        {
            var result=JObject.Parse(json);
            // A missing "success" counts as false. The server's message, or a default text,
            // becomes a user-facing InvalidOperationException.
            if(!((bool?)result["success"]??false)) throw new InvalidOperationException((string)result["message"]??"Giriş yapılamadı.");
            var session=new GameSession{User=(string)result["user"],Nickname=(string)result["nickname"]};
            // Both user and nickname are required, and an empty string counts as missing.
            if(string.IsNullOrEmpty(session.User)||string.IsNullOrEmpty(session.Nickname)) throw new InvalidOperationException("Oturum bilgisi alınamadı.");
            return session;
        }

        internal static async Task<GameSession> Login(string user,string password,string endpoint)
        {
            var uri=new Uri(endpoint);
            // Only https on the two listed hosts is accepted. Any other endpoint throws before a
            // request is sent.
            if(uri.Scheme!="https"||(uri.Host!="dorverix.example"&&uri.Host!="s2.dorverix.example")) throw new InvalidOperationException("Güvenli giriş adresi gerekli.");
            // This setting is process-wide and limits every later connection to TLS 1.2.
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
            // Redirects are not followed, so a 3xx reply fails the success check below. The
            // handler's default cookie container captures any Set-Cookie headers.
            using(var handler=new HttpClientHandler{AllowAutoRedirect=false})
            using(var client=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(40)})
            {
                client.DefaultRequestHeaders.UserAgent.ParseAdd("DorveRixLauncher/3.1");
                var payload=new JObject();
                payload["username"]=user; payload["password"]=password;
                using(var content=new StringContent(payload.ToString(),Encoding.UTF8,"application/json"))
                using(var response=await client.PostAsync(uri,content))
                {
                    if(!response.IsSuccessStatusCode) throw new InvalidOperationException("Giriş hizmetine ulaşılamadı. Tekrar dene.");
                    var session=Parse(await response.Content.ReadAsStringAsync());
                    session.Origin=uri.GetLeftPart(UriPartial.Authority);
                    // The expected cookie name depends on which of the two hosts the endpoint
                    // uses.
                    session.CookieName=uri.Host=="s2.dorverix.example"?"DORVERIX_S2":"PHPSESSID";
                    var cookie=handler.CookieContainer.GetCookies(uri)[session.CookieName];
                    // A successful JSON reply without the named cookie still fails the login.
                    if(cookie==null||string.IsNullOrEmpty(cookie.Value)) throw new InvalidOperationException("Oyun oturumu kurulamadı. Tekrar giriş yap.");
                    session.SessionCookie=cookie.Value;
                    return session;
                }
            }
        }
    }
}
