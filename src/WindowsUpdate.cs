/*
 * Runs a per-user update in stages. Run calls Discover, which tries the mirrors in order through
 * Read, and gets either a validated Manifest or null when nothing is newer. The package is then
 * reused if a copy already on disk passes Verify, or otherwise fetched by Fetch and Download into
 * a temporary file and verified there. The installed file is verified again and held open while a
 * Shortcut per folder is switched and the launch delegate runs. Start, the default launcher, waits
 * for the new process to call SignalReady on a shared named event, and any failure rolls every
 * switched shortcut back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Aldalix
{
    // Per-user updater. A downloaded package is used only after its size and
    // SHA-256 digest match the manifest, the digest verifies against the
    // release key embedded in this executable and its file version is exact.
    internal sealed class WindowsUpdate
    {
        internal static readonly Version Current = new Version(Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
        private const string Exe = "有码可查.exe";
        // The old shortcut name stays recognized so existing links can be renamed.
        private const string LegacyLink = "有码可查.lnk";
        private const string Link = "GARMEVEX · 扫码溯源.lnk";
        private static readonly string Prefix = "Local\\YouMaKeCha-";
        /// <summary>
        /// Largest package size the manifest may declare: 67,108,864 bytes.
        /// </summary>
        private const int Limit = 64 * 1024 * 1024;
        private readonly string root;
        private readonly string[] folders;
        private readonly Version current;
        private readonly Action<string, int> status;
        private readonly Func<string, Task<bool>> launch;

        /// <summary>
        /// Values taken from a manifest that Read has already validated; Source records which
        /// mirror served it so that Fetch tries that mirror first.
        /// </summary>
        private sealed class Manifest { internal Uri Source; internal Version Number; internal string Hash; internal byte[] Signature; internal long Size; }

        /// <summary>
        /// Installs under LocalApplicationData\Programs\YouMaKeCha, switches desktop and Start-menu
        /// shortcuts, and uses Start as the launcher.
        /// </summary>
        internal WindowsUpdate(Action<string, int> report) : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "YouMaKeCha"),
            new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) },
            Current, report, Start) { }
        /// <summary>
        /// Lets callers supply the install root, the shortcut folders, the installed version and
        /// the launcher, so none of them has to be the real user location or process.
        /// </summary>
        internal WindowsUpdate(string path, string[] destinations, Version installed, Action<string, int> report, Func<string, Task<bool>> start) { root = path; folders = destinations; current = installed; status = report; launch = start; }
        internal static HttpClient Client()
        {
            // Redirects are not followed, so a 3xx reply fails the status check against OK in Read
            // and Download instead of being fetched from another host.
            var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false };
            // The 16 KB buffer cap applies only to fully buffered responses such as the manifest;
            // Download streams with ResponseHeadersRead and enforces its own size limit.
            var client = new HttpClient(handler) { BaseAddress = new Uri("https://download.updates.example/"), Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 16 * 1024 };
            client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            return client;
        }
        private async Task Download(HttpClient client, Uri source, string tmp, long expected, CancellationToken cancel)
        {
            // Reads headers first so the body can be streamed and checked against the expected
            // size chunk by chunk.
            using (var response = await client.GetAsync(new Uri(source, "Aldalix.exe"), HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                if (response.StatusCode != HttpStatusCode.OK) throw new Failure("更新包暂时无法下载，请稍后重试。");
                var length = response.Content.Headers.ContentLength;
                // A Content-Length that disagrees with the manifest size rejects the download
                // before any byte is read; a missing header is allowed, and the loop below counts
                // the bytes instead.
                if (length.HasValue && length.Value != expected) throw Invalid();
                // Disposing the body on cancellation unblocks a stalled read, which then surfaces
                // as ObjectDisposedException and is handled in Fetch.
                using (var body = await response.Content.ReadAsStreamAsync())
                using (cancel.Register(body.Dispose))
                // FileMode.CreateNew closes the predictable-temp-file
                // race: no other process can create or overwrite the
                // staging path before this never-overwrite stream.
                using (var file = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true))
                {
                    byte[] buffer = new byte[64 * 1024];
                    long total = 0;
                    int reported = -1, read;
                    while ((read = await body.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0)
                    {
                        // Stops as soon as the stream exceeds the declared size, so no more than
                        // expected bytes are ever written to the staging file.
                        if ((total += read) > expected) throw Invalid();
                        await file.WriteAsync(buffer, 0, read, cancel);
                        // Total is capped at Limit, so 100 * total fits in a long; for 250,000 of
                        // 1,000,000 bytes this gives 25, and status is called only when the
                        // percentage changes.
                        int percent = (int)(100 * total / expected);
                        if (percent != reported) { status("正在下载新版", percent); reported = percent; }
                    }
                    // A stream that ends early fails here, because the length check inside the
                    // loop only catches overruns.
                    if (total != expected) throw Invalid();
                    await file.FlushAsync(cancel);
                }
            }
        }
        private static Failure Invalid() { return new Failure("更新包校验未通过，已保留当前版本。请稍后重试。"); }
        /// <summary>
        /// The order matters: Discover takes the first mirror that answers, and Fetch starts from
        /// the same list. ALDALIX_UPDATES, when set, replaces the fixed mirrors with its addresses.
        /// </summary>
        private static Uri[] Sources(HttpClient client) { return Api.Addresses("ALDALIX_UPDATES", new[] { new Uri("https://download.updates.example/"), new Uri("https://mirror-one.example/"), new Uri("https://mirror-two.example/app/") }); }
        private async Task<Manifest> Read(HttpClient client, Uri site, CancellationToken cancel)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                // Each mirror gets six seconds for the manifest, linked to the caller's token so
                // that outside cancellation still stops it.
                cts.CancelAfter(TimeSpan.FromSeconds(6));
                using (var response = await client.GetAsync(new Uri(site, "windows.json"), cts.Token))
                {
                    if (response.StatusCode != HttpStatusCode.OK) throw new Failure("暂时无法获取版本信息，请检查网络后重试。");
                    object parsed;
                    try { var codec = J.Codec(); string text = await response.Content.ReadAsStringAsync(); parsed = codec.DeserializeObject(text); } catch (ArgumentException) { throw Invalid(); } catch (InvalidOperationException) { throw Invalid(); }
                    string name = J.Text(parsed, "versionName");
                    Version found;
                    // Requires exactly three numeric parts and a round-trip match, so "1.2.3" is
                    // accepted while "01.2.3" fails because Version prints it as "1.2.3".
                    if (!Regex.IsMatch(name, "\\A[0-9]{1,5}\\.[0-9]{1,5}\\.[0-9]{1,5}\\z") || !Version.TryParse(name, out found) || found.ToString() != name) throw Invalid();
                    // Returning null means no update; Discover passes that straight through
                    // without asking the remaining mirrors.
                    if (found <= current) return null;
                    string hash = J.Text(parsed, "sha256"), signature = J.Text(parsed, "signature");
                    long size = J.Num(parsed, "size");
                    // A 512-character base64 signature decodes to 384 bytes, the size of a
                    // 3072-bit RSA signature, which Verify then requires of the key.
                    if (!Regex.IsMatch(hash, "\\A[a-fA-F0-9]{64}\\z") || size < 1 || size > Limit || !Regex.IsMatch(signature, "\\A[A-Za-z0-9+/]{512}\\z")) throw Invalid();
                    return new Manifest { Source = site, Number = found, Hash = hash, Signature = Convert.FromBase64String(signature), Size = size };
                }
            }
        }
        /// <summary>
        /// Failures from one mirror are swallowed and the next is tried; only the last Failure is
        /// kept, so network errors alone end in the generic message.
        /// </summary>
        private async Task<Manifest> Discover(HttpClient client, CancellationToken cancel)
        {
            Failure last = null;
            foreach (var site in Sources(client))
            {
                try
                {
                    cancel.ThrowIfCancellationRequested();
                    return await Read(client, site, cancel);
                }
                catch (Failure failure) { last = failure; }
                catch (OperationCanceledException) { cancel.ThrowIfCancellationRequested(); }
                catch (HttpRequestException) { }
            }
            throw last ?? new Failure("暂时无法获取版本信息，请检查网络后重试。");
        }
        private async Task Fetch(HttpClient client, Manifest meta, string tmp, CancellationToken cancel)
        {
            var sites = new List<Uri>(Sources(client));
            // Remove then Insert keeps the manifest's mirror first without listing it twice.
            sites.Remove(meta.Source);
            // Keep the source that served the manifest first.
            sites.Insert(0, meta.Source);
            Failure last = null;
            foreach (var site in sites)
            {
                try
                {
                    cancel.ThrowIfCancellationRequested();
                    using (var transferCancel = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                    {
                        // Each mirror gets 24 seconds for the whole transfer before the loop moves
                        // to the next one.
                        transferCancel.CancelAfter(TimeSpan.FromSeconds(24));
                        await Download(client, site, tmp, meta.Size, transferCancel.Token);
                    }
                    // Signature verification reads up to a 64 MB package;
                    // keep it off the calling thread.
                    status("正在验证更新签名", 100);
                    using (var file = File.OpenRead(tmp))
                        await Task.Run(() => Verify(tmp, meta.Number, meta.Size, meta.Hash, meta.Signature, file), cancel);
                    return;
                }
                catch (Failure failure) { last = failure; }
                catch (OperationCanceledException) { cancel.ThrowIfCancellationRequested(); }
                catch (HttpRequestException) { }
                catch (IOException) { }
                catch (ObjectDisposedException) { cancel.ThrowIfCancellationRequested(); }
                // Deleting the partial file after a failed attempt is required, because Download
                // opens the staging path with CreateNew and would fail on the next mirror.
                Clean(tmp);
            }
            throw last ?? new Failure("更新包暂时无法下载，请稍后重试。");
        }
        /// <summary>
        /// Checks run from cheapest to strictest: length, digest against the manifest hash, RSA
        /// signature over that digest with the embedded key, then product name and file version
        /// from the file at path.
        /// </summary>
        private static void Verify(string path, Version version, long expected, string hash, byte[] signature, Stream file)
        {
            if (file.Length != expected) throw Invalid();
            byte[] digest;
            using (var sha = SHA256.Create()) digest = sha.ComputeHash(file);
            // BitConverter gives dash-separated uppercase hex, so after removing the dashes the
            // comparison ignores case and a lowercase manifest hash matches.
            if (!string.Equals(BitConverter.ToString(digest).Replace("-", ""), hash, StringComparison.OrdinalIgnoreCase)) throw Invalid();
            using (var rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey }))
            using (var key = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("ReleasePublic.xml")))
            {
                rsa.FromXmlString(key.ReadToEnd());
                // The signature covers the digest, and the digest has already matched the
                // manifest, so the manifest hash is bound to the release key; a key of any other
                // size is rejected.
                if (rsa.KeySize != 3072 || !rsa.VerifyHash(digest, CryptoConfig.MapNameToOID("SHA256"), signature)) throw Invalid();
                var identity = FileVersionInfo.GetVersionInfo(path);
                if (identity.ProductName != "有码可查 Windows" || identity.FileVersion != version + ".0") throw Invalid();
            }
        }
        /// <summary>
        /// Rejects symbolic links and junctions by throwing IOException, which callers do not turn
        /// into a verification failure.
        /// </summary>
        private static void Normal(string path) { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException(); }
        private static bool Cached(string path, Version version, long expected, string hash, byte[] signature)
        {
            if (!File.Exists(path)) return false;
            Normal(path);
            // Only a failed check means the cached file has to be fetched again; an IOException,
            // including one from Normal, propagates to the caller.
            try { using (var file = File.OpenRead(path)) Verify(path, version, expected, hash, signature, file); return true; }
            catch (Failure) { return false; }
        }
        private static void Clean(string path)
        {
            // A null path is ignored and deletion errors are swallowed, so this can run in finally
            // blocks and rollback paths.
            if (path == null) return; try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        private sealed class Shortcut : IDisposable
        {
            private readonly string link, stage;
            private string backup;
            private bool applied;
            internal Shortcut(string folder)
            {
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) throw new IOException();
                link = Path.Combine(folder, Link);
                // The staging link gets a random name in the same folder, so File.Replace and
                // File.Move never cross volumes.
                stage = Path.Combine(folder, ".ymkc-" + Guid.NewGuid().ToString("N") + ".lnk");
            }
            private static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
            // File.Replace keeps the previous shortcut as a backup until the
            // new one is in place, so a later failure can roll it back.
            internal void Switch(string dest, Version version, string root)
            {
                // Uses the WScript.Shell COM object through late binding to read and write .lnk
                // files.
                object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
                bool exists = File.Exists(link);
                if (exists)
                {
                    Normal(link);
                    object existing = shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { link });
                    string target = (string)existing.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, existing, null);
                    // A link that already points to the running executable can always be replaced.
                    if (!Same(target, Assembly.GetExecutingAssembly().Location))
                    {
                        // Replace only a link to an older or equal release of
                        // this product; never a link into an unrelated tree.
                        string parent = Path.GetDirectoryName(target);
                        Version prior;
                        // Example: with root …\YouMaKeCha, a link to …\YouMaKeCha\1.2.0\ plus the
                        // exe name is replaced by 1.3.0, while a link to 2.0.0 or to a folder
                        // outside root stops the update.
                        if (string.IsNullOrEmpty(parent) || !Same(Path.GetFileName(target), Exe)
                            || !Same(Path.GetDirectoryName(parent), root)
                            || !Version.TryParse(Path.GetFileName(parent), out prior) || prior > version)
                            throw new Failure("已有同名快捷方式或更高版本，已停止更新。");
                    }
                }
                object staged = shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { stage });
                shell.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, staged, new object[] { dest });
                shell.GetType().InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, staged, new object[] { Path.GetDirectoryName(dest) });
                shell.GetType().InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, staged, new object[] { dest + ",0" });
                shell.GetType().InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, staged, new object[] { "GARMEVEX · 扫码溯源 " + version });
                shell.GetType().InvokeMember("Save", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod, null, staged, null);
                // Reopens the saved staging link and compares its target with dest, so a save that
                // did not take effect is caught before the real link is touched.
                if (!Same((string)shell.GetType().InvokeMember("TargetPath",
                    System.Reflection.BindingFlags.GetProperty, null,
                    shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { stage }), null), dest))
                    throw new IOException();
                // File.Replace moves the old link to the backup path, which Rollback moves back;
                // with no previous link the staged one is simply renamed.
                if (exists) { backup = stage + ".bak"; File.Replace(stage, link, backup); }
                else File.Move(stage, link);
                applied = true;
            }
            internal void Rollback()
            {
                // Clearing applied first makes a second call a no-op, even if the restore below
                // throws.
                if (!applied) return; applied = false;
                // Puts the previous link back from the backup, or deletes the new link when none
                // existed before.
                if (backup != null) File.Replace(backup, link, null); else File.Delete(link);
            }
            /// <summary>
            /// Deleting stage does nothing once it has been moved; the backup is deleted only while
            /// the switch still stands, because a rollback has already consumed it.
            /// </summary>
            public void Dispose() { Clean(stage); if (applied) Clean(backup); }
        }
        internal static void AdoptLegacyLink(string folder, string installed)
        {
            string old = Path.Combine(folder, LegacyLink), value = Path.Combine(folder, Link);
            // Does nothing when there is no legacy link or when a link with the new name already
            // exists, so a newer link is never overwritten.
            if (!File.Exists(old) || File.Exists(value)) return;
            Normal(old);
            object shell = Type.GetTypeFromProgID("WScript.Shell", true).InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod,
                null, Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)),
                new object[] { old });
            string target = (string)shell.GetType().InvokeMember("TargetPath",
                System.Reflection.BindingFlags.GetProperty, null, shell, null);
            string arguments = (string)shell.GetType().InvokeMember("Arguments",
                System.Reflection.BindingFlags.GetProperty, null, shell, null);
            // Renames only a link that targets exactly the installed executable and has no
            // arguments.
            if (!string.Equals(target, installed, StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrEmpty(arguments)) return;   // Never re-home a path switch.
            File.Move(old, value);
        }
        internal static void AdoptInstalledLinks()
        {
            string current = Assembly.GetExecutingAssembly().Location;
            string expected = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Programs",
                "YouMaKeCha");
            // Runs only from the per-user install at root\<Current>\exe, so copies started from
            // anywhere else never touch the user's links.
            if (!string.Equals(current, Path.Combine(expected,
                WindowsUpdate.Current.ToString(), Exe),
                StringComparison.OrdinalIgnoreCase)) return;
            foreach (var special in new[] {
                Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.Programs })
            {
                try
                {
                    string folder = Environment.GetFolderPath(special);
                    if (Directory.Exists(folder)) AdoptLegacyLink(folder, current);
                }
                catch (Exception) { }   // Never block the supervisor on a link.
            }
        }
        internal static bool SignalReady(string ticket)
        {
            // Accepts only 32 lowercase hex digits, the format Start produces with Guid "N";
            // anything else never reaches the event name.
            if (!Regex.IsMatch(ticket, "\\A[0-9a-f]{32}\\z")) return false;
            try
            {
                // The ticket is a random GUID, so the event name is hard to guess.
                using (var ready = EventWaitHandle.OpenExisting(Prefix + ticket)) return ready.Set();
            }
            catch (WaitHandleCannotBeOpenedException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        internal async Task<bool> Run(HttpClient client, CancellationToken cancel)
        {
            Manifest meta = await Discover(client, cancel);
            cancel.ThrowIfCancellationRequested();
            if (meta == null) return false;
            var version = meta.Number; string name = version.ToString();
            string hash = meta.Hash;
            byte[] signature = meta.Signature;
            long size = meta.Size;
            status("发现新版 " + name, 0);
            Directory.CreateDirectory(root);
            Normal(root);
            // The exclusive handle on update.lock makes a second concurrent run in the same root
            // fail to open it until this one finishes.
            using (var singleton = new FileStream(Path.Combine(root, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                string dest = Path.Combine(Path.Combine(root, name), Exe);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                Normal(Path.GetDirectoryName(dest));
                // Verification reads up to 64 MB; keep it off the UI thread.
                bool cached = await Task.Run(() => Cached(dest, version, size, hash, signature), cancel);
                if (!cached)
                {
                    // The temporary file sits next to dest, so the Replace or Move below stays on
                    // one volume.
                    string tmp = Path.Combine(Path.GetDirectoryName(dest), Guid.NewGuid().ToString("N") + ".part");
                    try
                    {
                        await Fetch(client, meta, tmp, cancel);
                        cancel.ThrowIfCancellationRequested();
                        if (File.Exists(dest)) { Normal(dest); File.Replace(tmp, dest, null); }
                        else File.Move(tmp, dest);
                    }
                    finally { Clean(tmp); }
                }
                Normal(dest);
                // The read handle stays open through the shortcut switch and launch, so the
                // verified file cannot be rewritten while it is in use.
                using (var read = File.OpenRead(dest))
                {
                    // Verifies again because dest may have been replaced or moved into place since
                    // the earlier checks.
                    await Task.Run(() => Verify(dest, version, size, hash, signature, read), cancel);
                    cancel.ThrowIfCancellationRequested();
                    status("正在打开新版 " + name, -2);
                    var changed = new List<Shortcut>();
                    try
                    {
                        // Each shortcut joins the list before Switch, so a switch that fails
                        // partway is still covered; Rollback ignores ones that were never applied.
                        foreach (string folder in folders) { var shortcut = new Shortcut(folder); changed.Add(shortcut); shortcut.Switch(dest, version, root); }
                        if (!await launch(dest)) throw new Failure("新版未能正常启动，已保留当前窗口。请稍后重试。");
                    }
                    catch
                    {
                        bool restored = true;
                        foreach (var shortcut in changed) { try { shortcut.Rollback(); } catch { restored = false; } }
                        // If any shortcut could not be restored, this message replaces the
                        // original error; otherwise the original exception is rethrown.
                        if (!restored) throw new Failure("快捷方式未能完全恢复，旧版仍可继续使用。");
                        throw;
                    }
                    finally { foreach (var shortcut in changed) shortcut.Dispose(); }
                    return true;
                }
            }
        }
        internal static async Task<bool> Start(string path)
        {
            var ticket = Guid.NewGuid().ToString("N");
            // The event must exist before the child starts, otherwise SignalReady in the new
            // process finds nothing to open.
            using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, Prefix + ticket))
            using (var child = Process.Start(new ProcessStartInfo(path, "--updated " + ticket)
                { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) }))
            {
                if (child == null) return false;
                var wait = Stopwatch.StartNew();
                // Polls every 75 ms for up to 20 seconds, and stops early if the child exits.
                while (!child.HasExited && wait.Elapsed.TotalSeconds < 20)
                {
                    // Success needs both a ready signal and a running child: a signal at 3 s
                    // returns true, while an exit at 5 s with no signal ends the loop and returns
                    // false.
                    if (ready.WaitOne(0)) return !child.HasExited;
                    await Task.Delay(75);
                }
                return ready.WaitOne(0) && !child.HasExited;
            }
        }
    }
}
