// Stands in for the public certificate authorities that sign the real servers' certificates: one stand-in CA,
// kept across runs in ~/.garretra-stubs and trusted through the user's Root store, signs a certificate for
// each host name asked for.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GarreTra.Stubs.Servers;

internal sealed class CertificateAuthority
{
    private readonly X509Certificate2 ca;
    private readonly ConcurrentDictionary<string, X509Certificate2> hosts = new(StringComparer.OrdinalIgnoreCase);

    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".garretra-stubs");
    public string CaFile => Path.Combine(Folder, "ca.crt");

    public CertificateAuthority()
    {
        Directory.CreateDirectory(Folder);
        var pfx = Path.Combine(Folder, "ca.pfx");
        if (!File.Exists(pfx))
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=GarreTra stand-in CA", key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            var temp = pfx + "." + Environment.ProcessId;
            File.WriteAllBytes(temp, created.Export(X509ContentType.Pfx));
            try { File.Move(temp, pfx); } // another process may have made one meanwhile: keep that one
            catch (IOException) { File.Delete(temp); }
        }
        ca = X509CertificateLoader.LoadPkcs12FromFile(pfx, null, X509KeyStorageFlags.Exportable);
        var pem = ca.ExportCertificatePem() + "\n";
        if (!File.Exists(CaFile) || File.ReadAllText(CaFile) != pem)
            File.WriteAllText(CaFile, pem);

        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        if (store.Certificates.Find(X509FindType.FindByThumbprint, ca.Thumbprint, false).Count == 0)
            store.Add(X509CertificateLoader.LoadCertificate(ca.RawData));
    }

    /// <summary>The certificate for one host name, signed by the CA, made once per host.</summary>
    public X509Certificate2 For(string host) => hosts.GetOrAdd(host, name =>
    {
        // Any host name asked for is signed with no check that it is held, whereas a public CA
        // proves control of the domain first.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(name);
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        var notAfter = DateTimeOffset.UtcNow.AddDays(90);
        if (notAfter > ca.NotAfter) notAfter = ca.NotAfter;
        var serial = RandomNumberGenerator.GetBytes(12);
        serial[0] &= 0x7F;
        using var signed = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), notAfter, serial);
        using var withKey = signed.CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
    });
}
