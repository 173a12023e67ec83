/*
 * Runs WindowsUpdate into a fresh temporary root for each test, and records any path it asks to
 * launch instead of starting it. The first test uses the real client against a Ledger release
 * mirror. The others inject the Mirror handler, which answers windows.json with a hand-built
 * manifest and every other request with the package bytes. Manifests are signed with the RSA
 * private key read from the stubs assembly's resource, so a test can break either the digest or
 * the signature on its own. Dispose deletes the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Aldalix.Stubs;
using Xunit;

namespace Aldalix.Tests
{
    // The updater against the stand-in's release mirror, which publishes this build of the client,
    // and against a mirror of the test's own that serves wrong or malformed manifests, signed with
    // the stand-in release key's private half.
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// The package is this test assembly's own file, so the installed bytes can be compared
        /// with it exactly.
        /// </summary>
        static readonly byte[] Package = File.ReadAllBytes(typeof(J).Assembly.Location);
        readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly List<string> launched = new List<string>();

        sealed class Mirror : HttpMessageHandler
        {
            internal string Manifest;
            internal byte[] Body = Package;
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
            {
                // Only the path suffix chooses the reply; any other URI gets Body.
                var manifest = request.RequestUri.AbsolutePath.EndsWith("/windows.json");
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = manifest ? (HttpContent)new StringContent(Manifest) : new ByteArrayContent(Body) });
            }
        }

        static byte[] Digest(byte[] data) { using (var sha = SHA256.Create()) return sha.ComputeHash(data); }

        /// <summary>
        /// The sha256 field is the digest of hashed, and the signature covers the SHA-256 of
        /// signed. Passing Package for both gives a matching manifest, while changing either one
        /// breaks a single check.
        /// </summary>
        static string Manifest(string version, byte[] hashed, byte[] signed)
        {
            byte[] signature;
            using (var rsa = new RSACryptoServiceProvider())
            {
                using (var key = new StreamReader(typeof(LedgerServer).Assembly.GetManifestResourceStream("ReleasePrivate.xml"))) rsa.FromXmlString(key.ReadToEnd());
                signature = rsa.SignHash(Digest(signed), CryptoConfig.MapNameToOID("SHA256"));
            }
            // sha256 is written as lowercase hex with no dashes, and size is Package.Length
            // whatever the arguments are.
            return J.Codec().Serialize(new { versionName = version, sha256 = BitConverter.ToString(Digest(hashed)).Replace("-", "").ToLowerInvariant(), size = Package.Length, signature = Convert.ToBase64String(signature) });
        }

        Task<bool> Run(HttpClient client, Version installed)
        {
            // Progress reports are discarded, and the launcher records the path and reports
            // success without starting anything.
            var update = new WindowsUpdate(root, new string[0], installed, (label, percent) => { }, path => { launched.Add(path); return Task.FromResult(true); });
            return update.Run(client, CancellationToken.None);
        }

        Task<bool> Run(string manifest, Version installed) { return Run(new HttpClient(new Mirror { Manifest = manifest }), installed); }

        /// <summary>
        /// The installed executable is expected under root, in a folder named after the current
        /// version.
        /// </summary>
        string Installed { get { return Path.Combine(root, WindowsUpdate.Current.ToString(), "有码可查.exe"); } }

        public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

        [Fact]
        public async Task TheStandInsReleaseLandsVerifiedInItsVersionFolderAndIsLaunched()
        {
            using (new Ledger(typeof(J).Assembly.Location))
            {
                // When the installed version is already Current, Run returns false and creates
                // nothing, not even root.
                Assert.False(await Run(WindowsUpdate.Client(), WindowsUpdate.Current));
                Assert.False(Directory.Exists(root));
                // Starting from 0.9.0, the same release is installed and Run returns true.
                Assert.True(await Run(WindowsUpdate.Client(), new Version(0, 9, 0)));
            }
            Assert.Equal(Package, File.ReadAllBytes(Installed));
            Assert.Equal(new[] { Installed }, launched);
            // No .part files are left beside the installed executable.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(Installed), "*.part"));
        }

        [Fact]
        public async Task WrongDigestOrSignatureLeavesNothingInstalled()
        {
            // The reversed package has the same length, so only the digest or the signature can
            // disagree.
            var other = Package.Reverse().ToArray();
            // The first manifest's digest and signature are both of other; the second has the
            // right digest but a signature over other.
            foreach (var manifest in new[] { Manifest(WindowsUpdate.Current.ToString(), other, other), Manifest(WindowsUpdate.Current.ToString(), Package, other) })
            {
                await Assert.ThrowsAsync<Failure>(() => Run(manifest, new Version(0, 9, 0)));
                Assert.False(File.Exists(Installed));
                Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(Installed), "*.part"));
            }
            Assert.Empty(launched);
        }

        [Fact]
        public async Task AMalformedManifestFails()
        {
            // The digest and signature both match Package here, so the failure rests on the
            // version string alone.
            await Assert.ThrowsAsync<Failure>(() => Run(Manifest("01.0.0", Package, Package), new Version(0, 9, 0)));
            Assert.Empty(launched);
        }
    }
}
