// Stand-in for the cloud's TLS certificate: a self-signed one for 127.0.0.1/localhost, made at each start.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RenlaNor.Stubs.CloudApi;

internal static class DevCertificate
{
    public static X509Certificate2 Create()
    {
        using var key = RSA.Create(2048);
        // A subject of its own per start: the chain finds its root by subject, so two runs at once (or one left in the
        // store by a killed run) must not share one.
        var request = new CertificateRequest($"CN=RenlaNor cloud API stand-in {Guid.NewGuid():N}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        san.AddDnsName("localhost");
        request.CertificateExtensions.Add(san.Build());
        // Self-signed and trusted as its own root, so it is marked as a CA that may sign certificates.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// Adds the certificate (public part) to the current user's Root store, which .NET on this machine trusts; the
    /// same user's App then accepts the stand-in's https.
    /// </summary>
    public static void Trust(X509Certificate2 certificate, bool trust)
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        using var publicPart = X509CertificateLoader.LoadCertificate(certificate.RawData);
        if (trust) store.Add(publicPart);
        else store.Remove(publicPart);
    }
}
