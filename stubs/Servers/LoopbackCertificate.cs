// Stand-in for the public certificates of the sites the app reaches over https: one self-signed
// certificate for 127.0.0.1 and localhost, made at the first start-up and kept in one PEM file
// (certificate and key) so every listener and every process on this machine serves the same one.
// Clients trust it through SSL_CERT_DIR (the folder of that file); see README.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Servers
{
    public static class LoopbackCertificate
    {
        private static readonly object Gate = new object();
        private static X509Certificate2 certificate;

        /// <summary>
        /// The folder that holds loopback.pem: BOORUNAV_CERT_DIR, else {temp}/boorunav-servers.
        /// Never a system folder: SSL_CERT_DIR is only read by the client.
        /// </summary>
        public static string Directory => Environment.GetEnvironmentVariable("BOORUNAV_CERT_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Path.GetTempPath(), "boorunav-servers");

        public static string FilePath => Path.Combine(Directory, "loopback.pem");

        /// <summary>
        /// The same certificate for the whole process: a client caches its trusted roots once it
        /// has read them, so the file must not change under a running process. An existing file
        /// that is still valid is reused; otherwise a new one is written (atomically, so parallel
        /// processes end up with one file).
        /// </summary>
        public static X509Certificate2 Get()
        {
            lock (Gate)
            {
                return certificate ??= LoadOrCreate();
            }
        }

        private static X509Certificate2 LoadOrCreate()
        {
            System.IO.Directory.CreateDirectory(Directory);

            var existing = TryLoad();
            if (existing != null)
            {
                return existing;
            }

            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=BooruNav loopback servers", key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));

            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
            // A file that exists here is expired or unreadable, so it is replaced.
            var replace = File.Exists(FilePath);
            var temporary = FilePath + "." + Guid.NewGuid().ToString("N");
            File.WriteAllText(temporary, created.ExportCertificatePem() + "\n" + key.ExportPkcs8PrivateKeyPem() + "\n");

            try
            {
                File.Move(temporary, FilePath, replace);
            }
            catch (IOException)
            {
                // Another process wrote its file first: use that one.
                File.Delete(temporary);
            }

            return TryLoad() ?? throw new InvalidOperationException("Cannot read " + FilePath);
        }

        private static X509Certificate2 TryLoad()
        {
            try
            {
                var loaded = X509Certificate2.CreateFromPemFile(FilePath);
                if (loaded.HasPrivateKey && loaded.NotAfter > DateTime.Now.AddDays(1))
                {
                    return loaded;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is CryptographicException || ex is UnauthorizedAccessException)
            {
            }

            return null;
        }
    }
}
