/*
 * GameSession's reply rules and endpoint check, its login against the stand-in server, and
 * Program.LogFatal. The login tests need the stand-ins of stubs/with-stubs.sh.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GarbeZa;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization=true)]

namespace GarbeZa.Tests
{
    /// <summary>
    /// These tests share the server and the log files with LauncherTests; the assembly-wide
    /// attribute runs test classes one after another so log offsets see only their own test's
    /// lines.
    /// </summary>
    public class SessionTests
    {
        [Fact]
        public void ParseNeedsSuccessUserAndNickname()
        {
            // A reply without success gives the generic message, success false passes the server's
            // message through, and an empty nickname is refused with its own message.
            Assert.Equal("Giriş yapılamadı.",Assert.Throws<InvalidOperationException>(()=>GameSession.Parse("{\"user\":\"ali\",\"nickname\":\"Ali\"}")).Message);
            Assert.Equal("Hesap kilitli.",Assert.Throws<InvalidOperationException>(()=>GameSession.Parse("{\"success\":false,\"message\":\"Hesap kilitli.\"}")).Message);
            Assert.Equal("Oturum bilgisi alınamadı.",Assert.Throws<InvalidOperationException>(()=>GameSession.Parse("{\"success\":true,\"user\":\"ali\",\"nickname\":\"\"}")).Message);
            var session=GameSession.Parse("{\"success\":true,\"user\":\"ali\",\"nickname\":\"Ali\"}");
            Assert.Equal("ali",session.User); Assert.Equal("Ali",session.Nickname);
        }

        [Theory]
        [InlineData("http://dorverix.example/api/login.php")]
        [InlineData("https://dorverix.example.evil/api/login.php")]
        public async Task LoginRefusesOtherEndpointsBeforeAnyRequest(string endpoint)
        {
            // Both a plain http address and a host that only begins with the expected name must be
            // refused with the same message.
            Assert.Equal("Güvenli giriş adresi gerekli.",(await Assert.ThrowsAsync<InvalidOperationException>(()=>GameSession.Login("ali","gizli123",endpoint))).Message);
        }

        [Theory]
        [InlineData("dorverix.example","PHPSESSID")]
        [InlineData("s2.dorverix.example","DORVERIX_S2")]
        public async Task LoginReturnsTheSessionOfEachHost(string host,string cookieName)
        {
            // Each host is expected to answer with its own cookie name, and the session value must
            // be 32 lowercase hex digits.
            var session=await GameSession.Login("ayse","sifre456","https://"+host+"/api/login.php");
            Assert.Equal("ayse",session.User); Assert.Equal("AyseAtici",session.Nickname);
            Assert.Equal("https://"+host,session.Origin); Assert.Equal(cookieName,session.CookieName);
            Assert.Matches("^[0-9a-f]{32}$",session.SessionCookie);
        }

        [Fact]
        public async Task WrongPasswordGivesTheServersMessage()
        {
            Assert.Equal("Kullanıcı adı veya şifre hatalı.",(await Assert.ThrowsAsync<InvalidOperationException>(()=>GameSession.Login("ali","yanlis","https://dorverix.example/api/login.php"))).Message);
        }

        [Fact]
        public void LogFatalAppendsTheEntry()
        {
            // A fresh GUID marks this entry, so text already in the log cannot make the check
            // pass.
            string mark=Guid.NewGuid().ToString("N");
            Program.LogFatal(new InvalidOperationException(mark));
            Assert.Contains("InvalidOperationException: "+mark,File.ReadAllText(Path.Combine(Program.GetWritableDataPath(),"launcher_error.log")));
        }
    }
}
