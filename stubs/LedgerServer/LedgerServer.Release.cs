/*
 * The stand-in's release mirror, for the client's updater (src/WindowsUpdate.cs). Started with a
 * client build (Program's --release), it answers GET /windows.json with a manifest computed from
 * that file on each request and GET /Aldalix.exe with its bytes. The manifest is signed with the
 * private half of the stand-in release key (ReleasePrivate.xml, embedded here), whose public half
 * the client carries as src/Resources/ReleasePublic.xml. Without a release both paths are unknown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace Aldalix.Stubs;

public sealed partial class LedgerServer {
    /// <summary>
    /// The path of the client build that the mirror publishes, or null for no mirror.
    /// </summary>
    public string Release { get; set; }

    object Publish(bool package, Exchange x) {
        byte[] data;
        try { data = File.ReadAllBytes(Release); } catch (IOException) { throw new Refusal(404, "暂无更新包。"); }
        if (package) {
            x.Image = data;
            x.Type = "application/octet-stream";
            return null;
        }
        byte[] digest, signature;
        using (var sha = SHA256.Create()) digest = sha.ComputeHash(data);
        using (var rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey }))
        using (var key = new StreamReader(typeof(LedgerServer).Assembly.GetManifestResourceStream("ReleasePrivate.xml"))) {
            rsa.FromXmlString(key.ReadToEnd());
            signature = rsa.SignHash(digest, CryptoConfig.MapNameToOID("SHA256"));
        }
        return Row("versionName", AssemblyName.GetAssemblyName(Release).Version.ToString(3),
            "sha256", string.Concat(Array.ConvertAll(digest, b => b.ToString("x2", CultureInfo.InvariantCulture))),
            "size", data.Length, "signature", Convert.ToBase64String(signature));
    }
}
