/*
 * Starts the ledger stand-in (see LedgerServer.cs) on 127.0.0.1 and keeps it running until
 * Ctrl+C. Options: --port N (default 8765), --account A (default admin) and --password P (default
 * LedgerServer.DefaultPassword) name the port and the store's starting administrator; --release F
 * publishes the client build F to the client's updater (see LedgerServer.Release.cs).
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Aldalix.Stubs;

internal static class Program {
    static int Main(string[] args) {
        int port = 8765;
        string account = "admin", password = LedgerServer.DefaultPassword, release = null;
        for (int i = 0; i < args.Length; i++) {
            string value = i + 1 < args.Length ? args[i + 1] : null;
            if (args[i] == "--port" && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out port) && port > 0 && port < 65536) i++;
            else if (args[i] == "--account" && value != null) { account = value; i++; }
            else if (args[i] == "--password" && value != null) { password = value; i++; }
            else if (args[i] == "--release" && value != null) { release = Path.GetFullPath(value); i++; }
            else {
                Console.Error.WriteLine("usage: LedgerServer.exe [--port N] [--account A] [--password P] [--release F]");
                return 2;
            }
        }
        string prefix = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/";
        using var server = new LedgerServer(prefix, account, password) { Release = release };
        server.Start();
        Console.WriteLine("Ledger stand-in listening on " + prefix);
        Console.WriteLine("Starting account: " + account + "  password: " + password);
        if (release != null) Console.WriteLine("Publishing " + release + " at " + prefix + "windows.json");
        var stop = new ManualResetEvent(false);
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
        stop.WaitOne();
        return 0;
    }
}
