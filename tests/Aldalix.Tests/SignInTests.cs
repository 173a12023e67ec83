using System;
using System.Threading.Tasks;
using Xunit;

namespace Aldalix.Tests
{
    // Sign-in through Api: mirror choice, the session cookie, refusals and logout.
    public class SignInTests : IDisposable
    {
        readonly Ledger ledger = new Ledger();
        public void Dispose() { ledger.Dispose(); }

        [Fact]
        public async Task LoginMovesPastADeadMirrorAndKeepsTheSession()
        {
            // The value lists two mirrors separated by a space, with the dead one first, so login
            // succeeds only if Api moves on to the ledger's address.
            Environment.SetEnvironmentVariable("ALDALIX_API", "http://127.0.0.1:" + Ledger.FreePort() + "/ " + ledger.Address);
            using (var api = new Api())
            {
                var reply = await api.Call("login", new { account = Ledger.Account, password = Ledger.Password });
                Assert.True(J.Flag(reply, "authenticated"));
                Assert.Equal(Ledger.Account, J.Text(reply, "account"));
                Assert.True(J.Flag(reply, "admin"));
                // A second call on the same Api succeeds only if the session cookie from login is
                // sent again.
                Assert.NotNull(J.Get(await api.Call("customers"), "customers"));
            }
        }

        [Fact]
        public async Task WrongPasswordShowsTheServersMessageWithItsStatus()
        {
            using (var api = new Api())
            {
                var refused = await Assert.ThrowsAsync<Failure>(() => api.Call("login", new { account = Ledger.Account, password = "wrong-password" }));
                Assert.Equal(401, refused.Status);
                Assert.False(refused.Uncertain);
                Assert.False(string.IsNullOrWhiteSpace(refused.Message));
                // The rejected login leaves no session, so an authenticated call is refused with
                // 401 as well.
                Assert.Equal(401, (await Assert.ThrowsAsync<Failure>(() => api.Call("customers"))).Status);
            }
        }

        [Fact]
        public async Task LogoutSignsOut()
        {
            using (var api = await ledger.SignIn())
            {
                await api.Call("logout", new { });
                Assert.Equal(401, (await Assert.ThrowsAsync<Failure>(() => api.Call("customers"))).Status);
            }
        }

        [Fact]
        public async Task NoReadyMirrorIsALostConnection()
        {
            // Only the dead mirror is listed here, so no call can be answered.
            Environment.SetEnvironmentVariable("ALDALIX_API", "http://127.0.0.1:" + Ledger.FreePort() + "/");
            using (var api = new Api())
            {
                var lost = await Assert.ThrowsAsync<Failure>(() => api.Call("features"));
                // Uncertain is true when no server replied, unlike the 401 refusal above, where it
                // is false.
                Assert.True(lost.Uncertain);
                // A path that climbs out with ".." is rejected with ArgumentException rather than
                // a Failure.
                await Assert.ThrowsAsync<ArgumentException>(() => api.Call("../features"));
            }
        }
    }
}
