using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ToteFlow.Engine;

/// <summary>
/// Loads or creates a self-signed TLS cert covering every IP the instance is
/// reachable at. It is cached under the data dir and regenerated when fewer
/// than 30 of its 800 days remain, or when an IP is not covered.
/// </summary>
public static class CertMaker {
  public static X509Certificate2 LoadOrCreate(string dir, IReadOnlyList<string> ips) {
    string certPath = Path.Combine(dir, "toteflow-cert.pem");
    string keyPath = Path.Combine(dir, "toteflow-key.pem");

    // Unreadable or mismatched PEM files throw here and fall through to generating a new pair.
    try {
      if (File.Exists(certPath) && File.Exists(keyPath)) {
        using X509Certificate2 existing = X509Certificate2.CreateFromPemFile(certPath, keyPath);
        // A cert with 30 days or fewer left is replaced even when every IP is covered.
        bool fresh = existing.NotAfter - DateTime.Now > TimeSpan.FromDays(30);
        X509SubjectAlternativeNameExtension? san = existing.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault();
        HashSet<string> covered = san?.EnumerateIPAddresses().Select(a => a.ToString()).ToHashSet() ?? new HashSet<string>();
        // Coverage compares IPAddress.ToString() forms against the given strings exactly as
        // written.
        if (fresh && ips.All(covered.Contains))
          return Usable(existing);
      }
    } catch { /* regenerate */ }

    // Needed before the writes below on a first run.
    Directory.CreateDirectory(dir);
    using RSA rsa = RSA.Create(2048);
    var req = new CertificateRequest("CN=ToteFlow, O=ToteFlow", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var altNames = new SubjectAlternativeNameBuilder();
    altNames.AddDnsName("localhost");
    altNames.AddIpAddress(IPAddress.Loopback);
    foreach (string ip in ips)
      if (IPAddress.TryParse(ip, out IPAddress? parsed))
        altNames.AddIpAddress(parsed);
    req.CertificateExtensions.Add(altNames.Build());
    req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
    req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
    // Marked as a non-CA server-auth cert only.
    req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
    using X509Certificate2 cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(800));

    // Both files are written only after signing succeeds. The key is PKCS#8 PEM so
    // CreateFromPemFile can pair it on the next load.
    File.WriteAllText(certPath, cert.ExportCertificatePem());
    File.WriteAllText(keyPath, rsa.ExportPkcs8PrivateKeyPem());
    return Usable(cert);
  }

  /// <summary>
  /// Round-trips the certificate through PKCS#12 bytes and reloads it with
  /// UserKeySet, giving an independent certificate whose private key is usable
  /// by the TLS stack.
  /// </summary>
  private static X509Certificate2 Usable(X509Certificate2 c) =>
    X509CertificateLoader.LoadPkcs12(
      c.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.UserKeySet);
}
