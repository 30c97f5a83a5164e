// Stand-in certificate authority for the https hosts of the scheduler (portal.example,
// cloud.v-count.com, api.telegram.org) reached through the stand-in proxy: made on first start and
// kept as ca/rccp-standin-ca.crt (PEM) with its private key ca/rccp-standin-ca.key beside it
// (install-ca.sh makes the system and Mono trust it); each host gets a leaf certificate signed by it,
// shaped for Mono's btls client: SAN DNS name, serverAuth EKU, valid from a day back, RSA 2048, SHA256.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace HttpStandIn;

static class Certificates
{
    static X509Certificate2 authority;
    static readonly ConcurrentDictionary<string, X509Certificate2> Leaves = new();

    public static void Init(string dir)
    {
        string crt = Path.Combine(dir, "rccp-standin-ca.crt"), key = Path.Combine(dir, "rccp-standin-ca.key");
        if (File.Exists(crt) && File.Exists(key))
        {
            authority = X509Certificate2.CreateFromPemFile(crt, key);
            return;
        }
        Directory.CreateDirectory(dir);
        var rsa = RSA.Create(2048);
        // Each authority has a name of its own, so that trust stores never mix it up with an
        // earlier one made in another checkout.
        var request = new CertificateRequest("CN=RCCP Stand-in CA " + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ", O=RCCP stand-in",
            rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        authority = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        File.WriteAllText(key, rsa.ExportPkcs8PrivateKeyPem() + "\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(key, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.WriteAllText(crt, authority.ExportCertificatePem() + "\n");
        Console.WriteLine("made the stand-in certificate authority " + crt + " (trust it with install-ca.sh)");
    }

    public static X509Certificate2 For(string host) => Leaves.GetOrAdd(host.ToLowerInvariant(), Make);

    static X509Certificate2 Make(string host)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + host, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        var names = new SubjectAlternativeNameBuilder();
        if (IPAddress.TryParse(host, out var ip)) names.AddIpAddress(ip); else names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(authority, true, false));
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        var notAfter = DateTimeOffset.UtcNow.AddYears(1);
        if (notAfter > authority.NotAfter) notAfter = authority.NotAfter.AddMinutes(-1);
        using var leaf = request.Create(authority, DateTimeOffset.UtcNow.AddDays(-1), notAfter, serial);
        using var withKey = leaf.CopyWithPrivateKey(rsa);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
    }
}
