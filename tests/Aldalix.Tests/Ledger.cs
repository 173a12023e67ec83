using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Aldalix.Stubs;
using Xunit;

// Every test that talks to the stand-in sets the process-wide ALDALIX_API, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Aldalix.Tests
{
    // Starts the ledger stand-in of stubs/ on a free loopback port and points the client at it
    // through ALDALIX_API, as the README's start command does; given a client build, the stand-in
    // publishes it and ALDALIX_UPDATES points the updater at it.
    public sealed class Ledger : IDisposable
    {
        internal const string Account = "admin", Password = "admin-password-1";
        readonly LedgerServer server;
        internal readonly string Address;

        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            try { return ((IPEndPoint)probe.LocalEndpoint).Port; } finally { probe.Stop(); }
        }

        public Ledger(string release = null)
        {
            Address = "http://127.0.0.1:" + FreePort() + "/";
            server = new LedgerServer(Address, Account, Password) { Release = release };
            server.Start();
            Environment.SetEnvironmentVariable("ALDALIX_API", Address);
            Environment.SetEnvironmentVariable("ALDALIX_UPDATES", release == null ? null : Address);
        }

        internal async Task<Api> SignIn()
        {
            var api = new Api();
            await api.Call("login", new { account = Account, password = Password });
            return api;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ALDALIX_API", null);
            Environment.SetEnvironmentVariable("ALDALIX_UPDATES", null);
            server.Dispose();
        }
    }
}
