// Stand-in for the booru sites, which can't be had here: one corpus of posts (corpus.json) served
// in every dialect that an adapter in DalbeNia/BooruClient/Models/BooruAPIHandlers reads, one
// loopback port per site. The sites whose adapters force https for post pages answer https, with
// a certificate made at start-up; its PEM file is put in the folder named by SSL_CERT_DIR, if set,
// so that clients started with that variable trust it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Servers.Booru
{
    public sealed class BooruSites : IAsyncDisposable
    {
        /// <summary>
        /// The sites, in port order: each speaks one kind of site's API, and the adapter that
        /// site detection should pick for it is named after the colon.
        /// </summary>
        public static readonly (string Name, string Scheme, string Adapter)[] Sites =
        {
            ("danbooru", "http", "Danbooru"),
            ("shimmie", "https", "DanbooruEx"),
            ("derpibooru", "http", "Derpibooru"),
            ("e621", "http", "E621"),
            ("e621v2", "http", "E621v2"),
            ("rails", "http", "Rails"),
            ("gelbooru", "http", "GenericOne"),
            ("booru-org", "https", "BooruOrgHTML"),
            ("booru-us", "http", "BooruUsHTML"),
            ("cursor", "http", "Cursor"),
            ("konachan", "http", "Konachan"),
            ("ibsearch", "http", "IBSearch"),
            ("cure", "http", "Cure"),
        };

        private readonly WebApplication app;
        private readonly string certificateFile;

        /// <summary>
        /// Site name to host and port, as a booru profile's FQDN takes it ("127.0.0.1:18101").
        /// </summary>
        public IReadOnlyDictionary<string, string> Hosts { get; }

        /// <summary>
        /// Site name to base URL ("http://127.0.0.1:18101").
        /// </summary>
        public IReadOnlyDictionary<string, string> Urls { get; }

        public Corpus Corpus { get; }

        private BooruSites(WebApplication app, string certificateFile, Dictionary<int, string> sitesByPort, Corpus corpus)
        {
            this.app = app;
            this.certificateFile = certificateFile;
            Corpus = corpus;
            Hosts = sitesByPort.ToDictionary(x => x.Value, x => $"127.0.0.1:{x.Key}");
            Urls = sitesByPort.ToDictionary(x => x.Value, x => $"{Sites.First(s => s.Name == x.Value).Scheme}://127.0.0.1:{x.Key}");
        }

        /// <summary>
        /// Starts every site on 127.0.0.1, on consecutive ports from <paramref name="firstPort"/>,
        /// or on free ports when it is 0.
        /// </summary>
        public static async Task<BooruSites> StartAsync(int firstPort = 0, string corpusPath = null)
        {
            var corpus = Corpus.Load(corpusPath);
            var sitesByPort = new Dictionary<int, string>();
            for (int i = 0; i < Sites.Length; i++)
                sitesByPort.Add(firstPort == 0 ? FreePort() : firstPort + i, Sites[i].Name);

            var certificate = MakeCertificate();
            var certificateFolder = Environment.GetEnvironmentVariable("SSL_CERT_DIR");
            string certificateFile = null;
            if (!string.IsNullOrEmpty(certificateFolder))
            {
                Directory.CreateDirectory(certificateFolder);
                certificateFile = Path.Combine(certificateFolder, $"booru-sites-{Environment.ProcessId}-{firstPort}.pem");
                File.WriteAllText(certificateFile, certificate.ExportCertificatePem());
            }

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                foreach (var (port, name) in sitesByPort)
                    kestrel.Listen(IPAddress.Loopback, port, listen =>
                    {
                        if (Sites.First(s => s.Name == name).Scheme == "https")
                            listen.UseHttps(certificate);
                    });
            });
            var app = builder.Build();
            app.Run(context => Dialects.Serve(context, sitesByPort[context.Connection.LocalPort], corpus));
            await app.StartAsync();
            return new BooruSites(app, certificateFile, sitesByPort, corpus);
        }

        /// <summary>
        /// Runs the sites until the process ends; "--booru-port N" sets the first port (18101).
        /// </summary>
        public static async Task RunAsync(string[] args)
        {
            var index = Array.IndexOf(args, "--booru-port");
            var sites = await StartAsync(index >= 0 ? int.Parse(args[index + 1]) : 18101);
            foreach (var site in Sites)
                Console.WriteLine($"booru site {site.Name} ({site.Adapter}): {sites.Urls[site.Name]}");
            await Task.Delay(Timeout.Infinite);
        }

        public async ValueTask DisposeAsync()
        {
            await app.StopAsync();
            await app.DisposeAsync();
            if (certificateFile != null)
                File.Delete(certificateFile);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static X509Certificate2 MakeCertificate()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }
    }
}
