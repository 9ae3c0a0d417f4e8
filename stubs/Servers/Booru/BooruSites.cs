// Stand-in for the booru sites, which can't be had here: one corpus of posts (corpus.json) served
// in every dialect that an adapter in DalbeNia/BooruClient/Models/BooruAPIHandlers reads, one
// loopback port per site. The sites whose adapters force https for post pages answer https, with
// the servers' loopback certificate; so does the Gelbooru dialect, which stands in for the default
// safebooru.org profile, whose https address makes the app upgrade the picture links to https.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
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
            ("gelbooru", "https", "GenericOne"),
            ("booru-org", "https", "BooruOrgHTML"),
            ("booru-us", "http", "BooruUsHTML"),
            ("cursor", "http", "Cursor"),
            ("konachan", "http", "Konachan"),
            ("ibsearch", "http", "IBSearch"),
            ("cure", "http", "Cure"),
        };

        private readonly WebApplication app;

        /// <summary>
        /// Site name to host and port, as a booru profile's FQDN takes it ("127.0.0.1:18101").
        /// </summary>
        public IReadOnlyDictionary<string, string> Hosts { get; }

        /// <summary>
        /// Site name to base URL ("http://127.0.0.1:18101").
        /// </summary>
        public IReadOnlyDictionary<string, string> Urls { get; }

        public Corpus Corpus { get; }

        private BooruSites(WebApplication app, Dictionary<int, string> sitesByPort, Corpus corpus)
        {
            this.app = app;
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
            {
                // A free port is free until taken: two asks in a row can get the same one.
                int port;
                do port = firstPort == 0 ? FreePort() : firstPort + i; while (sitesByPort.ContainsKey(port));
                sitesByPort.Add(port, Sites[i].Name);
            }

            var certificate = LoopbackCertificate.Get();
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
            return new BooruSites(app, sitesByPort, corpus);
        }

        /// <summary>
        /// Runs the sites until the process is stopped; "--booru-port N" sets the first port (18101).
        /// </summary>
        public static async Task RunAsync(string[] args)
        {
            var index = Array.IndexOf(args, "--booru-port");
            var sites = await StartAsync(index >= 0 ? int.Parse(args[index + 1]) : 18101);
            foreach (var site in Sites)
                Console.WriteLine($"booru site {site.Name} ({site.Adapter}): {sites.Urls[site.Name]}");
            await sites.app.WaitForShutdownAsync();
        }

        public async ValueTask DisposeAsync()
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
