/*
 * Tests logging in, losing and regaining the connection, pinging other servers and switching Core.
 * All the tests share one client through the Core collection, and later tests expect it to be
 * online. So each test that moves the client logs it back in to the fixture, several of them in a
 * finally block. Online uses a 20-second wait because reconnecting happens in the background.
 */
using System;
using Lanralin.Core;
using LanralinSecure;
using Xunit;

namespace Lanralin.CoreClient.Tests
{
    [Collection("Core")]
    public class ConnectionTests
    {
        readonly CoreFixture f;

        public ConnectionTests(CoreFixture fixture)
        {
            f = fixture;
        }

        bool Online()
        {
            return CoreFixture.WaitFor(() => f.Core.GetConnectionStatus() == ConnectionStatus.Online, 20000);
        }

        [Fact]
        public void LogsInAndReachesTheMainClientWhenRefused()
        {
            Assert.Equal(ConnectionStatus.Online, f.Core.GetConnectionStatus());
            Assert.Equal(LanralinCoreStatus.OK, f.Core.CoreStatus());
            // The session id is the hash of the login token, so the two must agree after any
            // login.
            Assert.Equal(Security.CalcTokenHash(f.Core.LoginToken).ToString(), f.Core.SessionId);
            Assert.Equal("מניות", f.Core.GetCoreUserProperty("Desk"));

            // An unknown user is refused. The refusal lands in the main client's LoginErrors with
            // the user named, and the status leaves Online.
            f.Core.ReinitConnection(null, f.Uri, "nobody", "tests", "");
            Assert.True(CoreFixture.WaitFor(() => f.Main.LoginErrors.Count > 0));
            Assert.Contains("nobody", f.Main.LoginErrors[0]);
            Assert.NotEqual(ConnectionStatus.Online, f.Core.GetConnectionStatus());

            f.Core.ReinitConnection(null, f.Uri, "dana", "tests", "");
            Assert.True(Online());
        }

        [Fact]
        public void ReconnectsWhenTheCoreComesBack()
        {
            // The restart must first be seen as a drop. The client must then come back without
            // help and still read the user's properties.
            f.RestartServer();
            Assert.True(CoreFixture.WaitFor(() => f.Core.GetConnectionStatus() != ConnectionStatus.Online));
            Assert.True(Online());
            Assert.Equal("מניות", f.Core.GetCoreUserProperty("Desk"));
        }

        [Fact]
        public void TestsAndPingsOtherCores()
        {
            // A free port with nothing listening gives an address at which both TestConnection and
            // PingCoreUrl must fail.
            string nowhere = "net.tcp://localhost:" + CoreFixture.FreePort();
            Assert.True(f.Core.TestConnection(f.Uri));
            Assert.False(f.Core.TestConnection(nowhere));

            string err;
            // err is empty when the ping succeeds and starts with !error! when the login is
            // refused.
            Assert.True(f.Core.PingCoreUrl(f.Uri, "noa", "tests", "1.0", out err));
            Assert.Equal("", err);
            Assert.False(f.Core.PingCoreUrl(f.Uri, "nobody", "tests", "1.0", out err));
            Assert.StartsWith("!error!", err);
            Assert.False(f.Core.PingCoreUrl(nowhere, "noa", "tests", "1.0", out err));
        }

        [Fact]
        public void DisconnectsAndChangesCore()
        {
            f.Core.DisconnectFromCore();
            // Once disconnected, data reads answer with an SID error string instead of a value.
            Assert.StartsWith("!error!SID!", (string)f.Core.GetData("TEVA", "last"));
            f.Core.ReinitConnection(null, f.Uri, "dana", "tests", "");
            Assert.True(Online());

            int port = CoreFixture.FreePort();
            // The second server reads a copy of the data with a different chat host, so GetChatUrl
            // shows which server the client is on.
            var other = CoreFixture.StartServer(port, CoreFixture.DataCopy("localhost:4071/chat", "other:4071/chat"));
            try
            {
                f.Core.ChangeCore("net.tcp://localhost:" + port);
                Assert.True(Online());
                Assert.Equal("http://other:4071/chat", f.Core.GetChatUrl());
            }
            finally
            {
                // Switching back and killing the extra server happen in finally, so a failed check
                // cannot leave the client on the other server.
                f.Core.ChangeCore(f.Uri);
                other.Kill();
            }
            Assert.True(Online());
            Assert.Equal("http://localhost:4071/chat", f.Core.GetChatUrl());
        }

        [Fact]
        public void LogsInThroughTheDealer()
        {
            // Logging in through the dealer endpoint must yield a dealer token for the user. The
            // client must end up on the fixture's Core URL, and its chat URL uses the port one
            // above the fixture port.
            f.Core.ReinitConnection("http://localhost:" + f.Port + "/dealer", "", "dana", "tests", "");
            try
            {
                Assert.True(Online());
                CoreToken token;
                Assert.True(CoreToken.TryParse(f.Core.LoginToken, out token, true));
                Assert.Equal(("dealer", "dana"), (token.Kind, token.UserId));
                Assert.Equal(Security.CalcTokenHash(f.Core.LoginToken).ToString(), f.Core.SessionId);
                Assert.Equal(token.Id, f.Core.TokenId);
                Assert.Equal((f.Uri, ""), (f.Core.CoreUrl, f.Core.GetInternetConnectionLastError()));
                Assert.Equal("http://localhost:" + (f.Port + 1) + "/chat", f.Core.GetChatUrl());
                Assert.Equal("מניות", f.Core.GetCoreUserProperty("Desk"));
            }
            finally
            {
                f.Core.ReinitConnection(null, f.Uri, "dana", "tests", "");
                Assert.True(Online());
            }
        }
    }
}
