// Stand-in for the app's back-end, which can't be had here: one https listener on 127.0.0.1 that
// serves what the app's code calls, each answer computed from the shipped data file and the state
// built from earlier requests. Sign-in is a plain stand-in: it accepts the accounts in the data
// file and issues its own signed tokens. Every user is a standard user unless a test's own call
// (SetUserKind) says otherwise.
//
// Wire format (all under {base}/api):
//   Read by ResolveRequestAsRestResponse (auth, user, settings, galleries but their posts): an envelope
//   {"result": ..., "message": str|null, "actionRequiredCode": str|null} with the HTTP status.
//   Read as plain JSON (status, news master data, tag services, reports, gallery posts): the bare body.
//   Tokens travel as "Authorization: Bearer {token}"; each call names the kind it needs.
//
//   GET  booru-nav/status                                  -> 200 {"status":"ok"}
//   GET  booru-nav/news-master-data?app=&platform=&version= -> NewsMasterDataDefinition
//   GET  booru-nav/static/{name}.png                       -> generated picture
//   POST booru-nav/inappropriate-content-report            {"json","postId","reason","deviceId"} -> {"ok":true,"id":n}
//   GET  tags/tags/{md5(fqdn)}/1                           -> {"timestamp": sha1 of the bundle} | 404
//   GET  tags/tags/{md5(fqdn)}/0                           -> gzip bundle (application/octet-stream)
//   GET  tags/tag-suggestions/{0 safe|1}/{md5(fqdn)}/{text} -> {"t":[{"x","y"}],"fo":bool} | 404
//   GET  auth/captcha                                      -> {"Key","Data": base64 PNG} (bare)
//   POST auth/login    AuthenticateModel {"EmailAddress" (or user name),"Password","CaptchaKey","CaptchaText","IsElevated",...}
//                      -> tokens (App, Session; Elevated when IsElevated)
//   POST auth/device   (Elevated) {"deviceId"}             -> tokens (App, Session) bound to that device
//   POST auth/renew    (App)                               -> tokens (App, Session), same device, current user kind
//   POST auth/logout   (any)                               -> revokes the token sent
//        tokens = {"et","eed","at","aed","st","sted"}: token and UTC expiry per kind (JwtCredentials keys)
//   GET  booru-nav/user/short-info (Session)               -> UserInfoResponse
//   POST booru-nav/user/device (Elevated) DeviceRegistrationRequest -> {"i"}
//   GET  booru-nav/user/device (Session)                   -> DeviceInformation of the session's device | 404
//   GET  booru-nav/user/devices?k= (Elevated)              -> [DeviceInformation], "mk" = key matches k
//   GET  booru-nav/settings (Session)                      -> [SettingsResponse]: global ones + the session device's
//   GET  booru-nav/settings/{id}[/timestamp] (Session)     -> SettingsResponse | {"i","u"} | 404
//   POST booru-nav/settings (Session) SettingsSyncRequest  -> {"i","u"}; stale "u" -> code "UT", result = stored {"i","u"}
//   GET|POST booru-nav/sync-settings (Session)             -> SyncSettings
//   GET  booru-nav/galleries/short-info (Session)          -> {"g":[FavoritesGallery]}
//   POST booru-nav/{favorites|downloads}/add-post (Session)        SubmitFavoritesRequest -> {"ac","g"} | 409 when full
//   POST booru-nav/{favorites|downloads}/delete-post (Session)     DeleteFavoriteRequest -> {"dc","g"}
//   POST booru-nav/{favorites|downloads}/check-if-present (Session) CheckIfFavoriteRequest -> base64 bitmask
//   GET  booru-nav/{favorites|downloads}/posts.json?g=&o=&page=&limit=&tags= (Session)
//        -> [{"p": ImageDataItem as sent, "b": {"n","f"}, "a": added UTC ticks}], newest first, page from 1
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Servers.Booru;

namespace Servers.Backend
{
    public sealed class BackendServer : IAsyncDisposable
    {
        private readonly WebApplication app;
        private readonly BackendStore store;
        /// <summary>The booru sites' corpus: the tag services answer from its tags.</summary>
        private readonly Corpus corpus = Corpus.Load();
        private readonly Dictionary<string, string> captchas = new();
        /// <summary>Standalone runs print each captcha answer, since its picture shows no text.</summary>
        private bool printCaptchas;

        private BackendServer(WebApplication app, BackendStore store)
        {
            this.app = app;
            this.store = store;
            Map(app);
        }

        /// <summary>e.g. https://127.0.0.1:18443/ (also the app's site URL).</summary>
        public string BaseUrl { get; private set; }

        /// <summary>The app's API root: BaseUrl + "api".</summary>
        public string ApiUrl => BaseUrl + "api";

        /// <summary>
        /// Standalone run (dotnet run --project stubs/Servers): port BOORUNAV_BACKEND_PORT (18443),
        /// data file BOORUNAV_BACKEND_DATA (default: the shipped one), state file
        /// BOORUNAV_BACKEND_STATE (default: memory only); the booru sites run beside it from
        /// "--booru-port N" (18101). Runs until the process ends.
        /// </summary>
        public static async Task RunAsync(string[] args)
        {
            var port = int.TryParse(Environment.GetEnvironmentVariable("BOORUNAV_BACKEND_PORT"), out var p) ? p : 18443;
            var server = await StartAsync(port,
                Environment.GetEnvironmentVariable("BOORUNAV_BACKEND_DATA"),
                Environment.GetEnvironmentVariable("BOORUNAV_BACKEND_STATE")).ConfigureAwait(false);
            server.printCaptchas = true;
            var booruPort = Array.IndexOf(args, "--booru-port") is var at and >= 0 ? int.Parse(args[at + 1]) : 18101;
            server.AddBoorus(BooruSites.Sites.Select((s, i) => ($"127.0.0.1:{booruPort + i}", s.Adapter)));
            Console.WriteLine($"back-end: BOORUNAV_API_URL={server.ApiUrl} BOORUNAV_FALLBACK_API_URL={server.ApiUrl} BOORUNAV_SITE_URL={server.BaseUrl} (certificate {LoopbackCertificate.FilePath})");
            await server.app.WaitForShutdownAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Starts a back-end on 127.0.0.1 (port 0: a free one) and returns it once it listens.
        /// </summary>
        public static async Task<BackendServer> StartAsync(int port = 0, string dataFile = null, string stateFile = null)
        {
            var store = new BackendStore(BackendData.Load(dataFile), stateFile);
            var certificate = LoopbackCertificate.Get();

            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
            var server = new BackendServer(builder.Build(), store);

            await server.app.StartAsync().ConfigureAwait(false);
            server.BaseUrl = $"https://127.0.0.1:{new Uri(server.app.Urls.First()).Port}/";
            return server;
        }

        public async ValueTask DisposeAsync()
        {
            await app.StopAsync().ConfigureAwait(false);
            await app.DisposeAsync().ConfigureAwait(false);
        }

        // Test-only calls: nothing in the app can reach these.

        /// <summary>Makes an account of the given kind (1 standard, 2 supporter, 4 VIP).</summary>
        public void SetUserKind(string username, int kind)
        {
            lock (store.Gate)
            {
                store.State.UserKinds[store.FindAccount(username).Id] = kind;
                store.Save();
            }
        }

        /// <summary>
        /// Sets the state the user info gives for a gallery service ("f" favourites, "d" downloads,
        /// "g" galleries): "maintenance", "subscription-required", or null for its address again.
        /// </summary>
        public void SetServiceState(string service, string state)
        {
            lock (serviceStates)
                serviceStates[service] = state;
        }

        private readonly Dictionary<string, string> serviceStates = new();

        private string ServiceEntry(string service, string address)
        {
            lock (serviceStates)
                return serviceStates.TryGetValue(service, out var state) && state != null ? state : address;
        }

        /// <summary>
        /// Adds the booru sites, so news master data hands out their tag servers and the hints
        /// naming each one's adapter.
        /// </summary>
        public void AddBoorus(BooruSites sites) => AddBoorus(BooruSites.Sites.Select(s => (sites.Hosts[s.Name], s.Adapter)));

        public void AddBoorus(IEnumerable<(string Fqdn, string Adapter)> sites)
        {
            lock (store.Gate)
            {
                store.State.Boorus.AddRange(sites.Where(s => !store.State.Boorus.Any(b => b.Fqdn == s.Fqdn))
                    .Select(s => new BooruSite { Fqdn = s.Fqdn, Handler = s.Adapter }));
                store.Save();
            }
        }

        /// <summary>The answer to a captcha this back-end handed out, or null.</summary>
        public string CaptchaAnswer(string key)
        {
            lock (captchas)
            {
                return captchas.TryGetValue(key, out var answer) ? answer : null;
            }
        }

        /// <summary>The content reports received so far.</summary>
        public IReadOnlyList<ContentReport> Reports
        {
            get
            {
                lock (store.Gate)
                {
                    return store.State.Reports.ToList();
                }
            }
        }

        private void Map(WebApplication web)
        {
            var api = web.MapGroup("/api");
            var nav = api.MapGroup("/booru-nav");

            nav.MapGet("/status", () => Results.Json(new JsonObject { ["status"] = "ok" }));
            nav.MapGet("/news-master-data", NewsMasterData);
            nav.MapGet("/static/{name}", (string name) => Results.File(TagServices.Png(name, 96, 96), "image/png"));
            nav.MapPost("/inappropriate-content-report", Async(Report));

            api.MapGet("/tags/tags/{md5}/{timestampOnly:int}", TagBundle);
            api.MapGet("/tags/tag-suggestions/{filter:int}/{md5}/{*text}", TagSuggestions);

            api.MapGet("/auth/captcha", Captcha);
            api.MapPost("/auth/login", Async(Login));
            api.MapPost("/auth/device", Async(DeviceLogin));
            api.MapPost("/auth/renew", Renew);
            api.MapPost("/auth/logout", Logout);

            nav.MapGet("/user/short-info", UserShortInfo);
            nav.MapPost("/user/device", Async(RegisterDevice));
            nav.MapGet("/user/device", CurrentDevice);
            nav.MapGet("/user/devices", Devices);

            nav.MapGet("/settings", AllSettings);
            nav.MapGet("/settings/{id:long}", OneSettings);
            nav.MapGet("/settings/{id:long}/timestamp", SettingsTimestamp);
            nav.MapPost("/settings", Async(PushSettings));
            nav.MapGet("/sync-settings", GetSyncSettings);
            nav.MapPost("/sync-settings", Async(PostSyncSettings));

            nav.MapGet("/galleries/short-info", Galleries);
            foreach (var kind in new[] { "favorites", "downloads" })
            {
                nav.MapPost($"/{kind}/add-post", Async(c => AddPost(c, kind)));
                nav.MapPost($"/{kind}/delete-post", Async(c => DeletePost(c, kind)));
                nav.MapPost($"/{kind}/check-if-present", Async(c => CheckIfPresent(c, kind)));
                nav.MapGet($"/{kind}/posts.json", (HttpContext c) => GalleryPosts(c, kind));
            }
        }

        // Plumbing

        /// <summary>Makes a handler that reads the body a route handler, so its result is written.</summary>
        private static Delegate Async(Func<HttpContext, Task<IResult>> handler) => handler;

        private static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { PropertyNamingPolicy = null };

        private static IResult Envelope(JsonNode result, int status = 200, string message = null, string code = null)
            => Results.Json(new JsonObject { ["result"] = result, ["message"] = message, ["actionRequiredCode"] = code }, Plain, statusCode: status);

        private static IResult Fail(int status, string message) => Envelope(null, status, message);

        private static string Origin(HttpContext c) => "https://" + c.Request.Host.Value;

        private static async Task<JsonNode> Body(HttpContext c, bool ignoreCase = false)
        {
            try
            {
                return await JsonNode.ParseAsync(c.Request.Body, new JsonNodeOptions { PropertyNameCaseInsensitive = ignoreCase }).ConfigureAwait(false) ?? new JsonObject();
            }
            catch (JsonException)
            {
                return new JsonObject();
            }
        }

        private static string Text(JsonNode node, string key)
            => node?[key] is JsonValue v && v.TryGetValue(out string s) ? s : null;

        private static long? Number(JsonNode node, string key)
            => node?[key] is JsonValue v ? (v.TryGetValue(out long l) ? l : v.TryGetValue(out double d) ? (long)d : null) : null;

        /// <summary>The claims of the bearer token when it is valid and of the kind required.</summary>
        private TokenClaims Caller(HttpContext c, TokenKind? kind)
        {
            var header = c.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            lock (store.Gate)
            {
                var claims = store.ReadToken(header.Substring(7).Trim());
                return claims != null && (kind == null || claims.Kind == kind) ? claims : null;
            }
        }

        private static IResult Unauthorized() => Fail(401, "Sign in again.");

        // Start-up, news, pictures, reports

        private IResult NewsMasterData(HttpContext c)
        {
            var origin = Origin(c);
            var tagServer = origin + "/api/tags";
            var bundles = new JsonObject();
            var suggestions = new JsonObject();
            var hints = new JsonArray();

            lock (store.Gate)
            {
                foreach (var fqdn in KnownFqdns())
                {
                    bundles[TagServices.Md5(fqdn)] = tagServer;
                }
                foreach (var site in store.Boorus)
                {
                    suggestions[TagServices.Md5(site.Fqdn)] = tagServer;
                }
                foreach (var handler in store.Boorus.GroupBy(b => b.Handler))
                {
                    hints.Add(new JsonObject
                    {
                        ["a"] = HexToB64(TagServices.Md5(handler.Key)),
                        ["f"] = new JsonArray(handler.Select(b => (JsonNode)HexToB64(TagServices.Md5(b.Fqdn))).ToArray())
                    });
                }
            }

            var news = (JsonArray)store.Data.News.DeepClone();
            foreach (var item in news)
            {
                foreach (var key in new[] { "ppu", "tpu", "ipu" })
                {
                    if (Text(item, key) is string path && !path.Contains("://"))
                    {
                        item[key] = origin + "/api/booru-nav/" + path;
                    }
                }
            }

            return Results.Json(new JsonObject
            {
                ["patreon"] = store.Data.Patreon.DeepClone(),
                ["news"] = news,
                ["superSafeFilterData"] = store.Data.SuperSafeFilterData.DeepClone(),
                ["availableServers"] = new JsonArray(),
                ["availableTSServers"] = suggestions,
                ["availableTBServers"] = bundles,
                ["availableAAServers"] = new JsonObject(),
                ["ah"] = hints
            }, Plain);
        }

        private static string HexToB64(string hex) => Convert.ToBase64String(Convert.FromHexString(hex));

        /// <summary>The sites with a tag bundle: every booru, plus the app's two fallback keys.</summary>
        private IEnumerable<string> KnownFqdns() => store.Boorus.Select(b => b.Fqdn).Append("macro").Append("safebooru.org").Distinct();

        private async Task<IResult> Report(HttpContext c)
        {
            var body = await Body(c).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(Text(body, "reason")))
            {
                return Results.Json(new JsonObject { ["ok"] = false, ["message"] = "A reason is required." }, Plain, statusCode: 400);
            }

            lock (store.Gate)
            {
                var report = new ContentReport
                {
                    Id = store.NextId(),
                    PostId = Number(body, "postId") ?? 0,
                    Reason = Text(body, "reason"),
                    DeviceId = Text(body, "deviceId"),
                    Json = Text(body, "json"),
                    ReceivedAt = DateTime.UtcNow
                };
                store.State.Reports.Add(report);
                store.Save();
                return Results.Json(new JsonObject { ["ok"] = true, ["id"] = report.Id }, Plain);
            }
        }

        // Tag services

        private string BundleText()
            => TagServices.BuildBundle(corpus.Posts.SelectMany(p => p.Tags).Select(t => (t.Name, TagServices.TypeValue(t.Type))));

        private IResult TagBundle(string md5, int timestampOnly)
        {
            lock (store.Gate)
            {
                if (!KnownFqdns().Any(f => TagServices.Md5(f) == md5))
                {
                    return Results.NotFound();
                }
            }

            var text = BundleText();
            return timestampOnly == 1
                ? Results.Json(new JsonObject { ["timestamp"] = Convert.ToHexString(SHA1.HashData(Encoding.ASCII.GetBytes(text))).ToLowerInvariant() }, Plain)
                : Results.File(TagServices.Gzip(text), "application/octet-stream");
        }

        private IResult TagSuggestions(int filter, string md5, string text)
        {
            lock (store.Gate)
            {
                if (!store.Boorus.Any(b => TagServices.Md5(b.Fqdn) == md5))
                {
                    return Results.NotFound();
                }
            }

            return Results.Json(TagServices.Suggest(corpus, Uri.UnescapeDataString(text ?? ""), filter == 0), Plain);
        }

        // Sign-in

        private IResult Captcha()
        {
            var key = Guid.NewGuid().ToString("N");
            var answer = RandomNumberGenerator.GetInt32(10000, 100000).ToString();
            lock (captchas)
            {
                captchas[key] = answer;
            }
            if (printCaptchas)
            {
                Console.WriteLine($"back-end captcha {key}: {answer}");
            }
            return Results.Json(new JsonObject { ["Key"] = key, ["Data"] = Convert.ToBase64String(TagServices.Png("captcha" + answer, 120, 40)) }, Plain);
        }

        private JsonObject Tokens(long userId, long? deviceId, bool elevated)
        {
            var tokens = new JsonObject();
            if (elevated)
            {
                tokens["et"] = store.IssueToken(userId, TokenKind.Elevated, deviceId, TimeSpan.FromHours(1), out var e);
                tokens["eed"] = e;
            }
            tokens["at"] = store.IssueToken(userId, TokenKind.App, deviceId, TimeSpan.FromDays(30), out var a);
            tokens["aed"] = a;
            tokens["st"] = store.IssueToken(userId, TokenKind.Session, deviceId, TimeSpan.FromDays(1), out var s);
            tokens["sted"] = s;
            return tokens;
        }

        private async Task<IResult> Login(HttpContext c)
        {
            // The app's AuthenticateModel, whose keys are its property names.
            var body = await Body(c, ignoreCase: true).ConfigureAwait(false);
            var captchaKey = Text(body, "CaptchaKey") ?? "";
            string answer;
            lock (captchas)
            {
                // A captcha answers one attempt only.
                captchas.Remove(captchaKey, out answer);
            }

            if (answer == null || !string.Equals(answer, Text(body, "CaptchaText")?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return Fail(400, "The captcha text does not match.");
            }

            lock (store.Gate)
            {
                var account = store.FindAccount(Text(body, "EmailAddress")?.Trim() ?? "");
                if (account == null || account.Password != Text(body, "Password"))
                {
                    return Fail(401, "Wrong username or password.");
                }
                return Envelope(Tokens(account.Id, null, body["IsElevated"] is JsonValue e && e.TryGetValue(out bool elevated) && elevated));
            }
        }

        private async Task<IResult> DeviceLogin(HttpContext c)
        {
            var caller = Caller(c, TokenKind.Elevated);
            if (caller == null)
            {
                return Unauthorized();
            }

            var deviceId = Number(await Body(c).ConfigureAwait(false), "deviceId");
            lock (store.Gate)
            {
                var device = store.State.Devices.FirstOrDefault(d => d.Id == deviceId && d.UserId == caller.UserId);
                return device == null ? Fail(404, "Unknown device.") : Envelope(Tokens(caller.UserId, device.Id, false));
            }
        }

        private IResult Renew(HttpContext c)
        {
            var caller = Caller(c, TokenKind.App);
            if (caller == null)
            {
                return Unauthorized();
            }

            lock (store.Gate)
            {
                store.Revoke(caller);
                return Envelope(Tokens(caller.UserId, caller.DeviceId, false));
            }
        }

        private IResult Logout(HttpContext c)
        {
            var caller = Caller(c, null);
            if (caller != null)
            {
                lock (store.Gate)
                {
                    store.Revoke(caller);
                }
            }
            return Envelope(null);
        }

        // User and devices

        private IResult UserShortInfo(HttpContext c)
        {
            var caller = Caller(c, TokenKind.Session);
            if (caller == null)
            {
                return Unauthorized();
            }

            lock (store.Gate)
            {
                var account = store.AccountById(caller.UserId);
                var kind = store.KindOf(account.Id);
                var services = Origin(c).Substring("https://".Length) + "/ABN/";
                return Envelope(new JsonObject
                {
                    ["k"] = kind,
                    ["u"] = account.Username,
                    ["h"] = account.Usertag,
                    ["t"] = account.Title,
                    ["a"] = null,
                    ["s"] = 2,
                    ["pp"] = null,
                    ["ph"] = null,
                    // The kind changed since the token was issued: the app renews its tokens.
                    ["pc"] = kind != caller.UserKind,
                    // Sync runs on sessions of a registered device.
                    ["se"] = caller.DeviceId != null && store.State.Devices.Any(d => d.Id == caller.DeviceId),
                    ["su"] = new JsonObject
                    {
                        ["g"] = ServiceEntry("g", services + "galleries"),
                        ["f"] = ServiceEntry("f", services + "favorites"),
                        ["d"] = ServiceEntry("d", services + "downloads")
                    }
                });
            }
        }

        private static JsonObject DeviceJson(Device d, string key) => new JsonObject
        {
            ["i"] = d.Id,
            ["n"] = d.Name,
            ["mo"] = d.Model,
            ["ma"] = d.Manufacturer,
            ["osk"] = d.OsKind,
            ["osn"] = d.OsName,
            ["osv"] = d.OsVersion,
            ["mk"] = key != null && d.Key == key,
            ["hp"] = !string.IsNullOrEmpty(d.Pin),
            ["ls"] = d.LastSync,
            ["ssr"] = d.SyncSettingsReduced
        };

        private async Task<IResult> RegisterDevice(HttpContext c)
        {
            var caller = Caller(c, TokenKind.Elevated);
            if (caller == null)
            {
                return Unauthorized();
            }

            var body = await Body(c).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(Text(body, "n")))
            {
                return Fail(400, "A device needs a name.");
            }

            lock (store.Gate)
            {
                var device = new Device
                {
                    Id = store.NextId(),
                    UserId = caller.UserId,
                    Key = Text(body, "k"),
                    Pin = Text(body, "p"),
                    Name = Text(body, "n"),
                    Model = Text(body, "mo"),
                    Manufacturer = Text(body, "ma"),
                    OsKind = Text(body, "osk"),
                    OsName = Text(body, "osn"),
                    OsVersion = Text(body, "osv"),
                    SyncSettingsReduced = (int)(Number(body, "ssr") ?? 0)
                };
                store.State.Devices.Add(device);
                store.Save();
                return Envelope(new JsonObject { ["i"] = device.Id });
            }
        }

        private IResult CurrentDevice(HttpContext c)
        {
            var caller = Caller(c, TokenKind.Session);
            if (caller == null)
            {
                return Unauthorized();
            }

            lock (store.Gate)
            {
                var device = store.State.Devices.FirstOrDefault(d => d.Id == caller.DeviceId);
                return device == null ? Fail(404, "This session has no device.") : Envelope(DeviceJson(device, null));
            }
        }

        private IResult Devices(HttpContext c)
        {
            var caller = Caller(c, TokenKind.Elevated);
            if (caller == null)
            {
                return Unauthorized();
            }

            string key = c.Request.Query["k"];
            lock (store.Gate)
            {
                return Envelope(new JsonArray(store.State.Devices.Where(d => d.UserId == caller.UserId)
                    .Select(d => (JsonNode)DeviceJson(d, key)).ToArray()));
            }
        }

        // Settings sync

        private static JsonObject SettingsJson(SettingsEntry e) => new JsonObject
        {
            ["i"] = e.Id,
            ["j"] = e.Json?.DeepClone(),
            ["g"] = e.Global,
            ["c"] = e.CreatedTicks,
            ["u"] = e.UpdatedTicks,
            ["t"] = e.Target
        };

        /// <summary>Entries a session sees: the user's global ones and those of its own device.</summary>
        private IEnumerable<SettingsEntry> Visible(TokenClaims caller)
            => store.State.Settings.Where(e => e.UserId == caller.UserId && (e.Global || e.DeviceId == caller.DeviceId));

        private void MarkSynced(TokenClaims caller)
        {
            var device = store.State.Devices.FirstOrDefault(d => d.Id == caller.DeviceId);
            if (device != null)
            {
                device.LastSync = DateTime.UtcNow;
            }
        }

        private IResult AllSettings(HttpContext c)
        {
            var caller = Caller(c, TokenKind.Session);
            if (caller == null)
            {
                return Unauthorized();
            }

            lock (store.Gate)
            {
                MarkSynced(caller);
                store.Save();
                return Envelope(new JsonArray(Visible(caller).Select(e => (JsonNode)SettingsJson(e)).ToArray()));
            }
        }

        private IResult OneSettings(HttpContext c, long id) => SettingsById(c, id, SettingsJson);

        private IResult SettingsTimestamp(HttpContext c, long id)
            => SettingsById(c, id, e => new JsonObject { ["i"] = e.Id, ["u"] = e.UpdatedTicks });

        private IResult SettingsById(HttpContext c, long id, Func<SettingsEntry, JsonObject> shape)
        {
            var caller = Caller(c, TokenKind.Session);
            if (caller == null)
            {
                return Unauthorized();
            }

            lock (store.Gate)
            {
                var entry = Visible(caller).FirstOrDefault(e => e.Id == id);
                return entry == null ? Fail(404, "Unknown settings.") : Envelope(shape(entry));
            }
        }

        private async Task<IResult> PushSettings(HttpContext c)
        {
            var caller = Caller(c, TokenKind.Session);
            if (caller == null)
            {
                return Unauthorized();
            }

            var body = await Body(c).ConfigureAwait(false);
            var id = Number(body, "i");
            var updatedAt = Number(body, "u");

            lock (store.Gate)
            {
                SettingsEntry entry;
                if (id != null)
                {
                    entry = Visible(caller).FirstOrDefault(e => e.Id == id);
                    if (entry == null)
                    {
                        return Fail(404, "Unknown settings.");
                    }

                    // The client pushes over what it last saw; anything older is a conflict and
                    // gets the stored timestamp back.
                    if (updatedAt == null || updatedAt < entry.UpdatedTicks)
                    {
                        return Envelope(new JsonObject { ["i"] = entry.Id, ["u"] = entry.UpdatedTicks }, code: "UT", message: "The settings changed on the server.");
                    }
                }
                else
                {
                    var global = body["g"] is JsonValue g && g.TryGetValue(out bool b) && b;
                    entry = new SettingsEntry
                    {
                        Id = store.NextId(),
                        UserId = caller.UserId,
                        Global = global,
                        DeviceId = global ? null : caller.DeviceId,
                        CreatedTicks = store.NextTicks()
                    };
                    store.State.Settings.Add(entry);
                }

                entry.Json = body["j"]?.DeepClone();
                entry.Target = (int)(Number(body, "t") ?? entry.Target);
                entry.UpdatedTicks = store.NextTicks();
                MarkSynced(caller);
                store.Save();
                return Envelope(new JsonObject { ["i"] = entry.Id, ["u"] = entry.UpdatedTicks });
            }
        }

        private static string SyncKey(TokenClaims caller) => caller.DeviceId != null ? "d" + caller.DeviceId : "u" + caller.UserId;

        private IResult GetSyncSettings(HttpContext c)
        {
            var caller = Caller(c, TokenKind.Session);
            if (caller == null)
            {
                return Unauthorized();
            }

            lock (store.Gate)
            {
                return Envelope(store.State.SyncSettings.TryGetValue(SyncKey(caller), out var stored)
                    ? stored.DeepClone()
                    : new JsonObject { ["as"] = false, ["ds"] = false, ["fp"] = false, ["dh"] = true, ["th"] = true });
            }
        }

        private async Task<IResult> PostSyncSettings(HttpContext c)
        {
            var caller = Caller(c, TokenKind.Session);
            if (caller == null)
            {
                return Unauthorized();
            }

            var body = await Body(c).ConfigureAwait(false);
            lock (store.Gate)
            {
                var settings = new JsonObject();
                foreach (var key in new[] { "as", "ds", "fp", "dh", "th" })
                {
                    settings[key] = body[key] is JsonValue v && v.TryGetValue(out bool on) && on;
                }
                store.State.SyncSettings[SyncKey(caller)] = settings;

                // The device keeps the same switches as its reduced mask (Cloud, Device,
                // Favorites, Downloads, Tags).
                var device = store.State.Devices.FirstOrDefault(d => d.Id == caller.DeviceId);
                if (device != null)
                {
                    device.SyncSettingsReduced = (On(settings, "as") ? 1 : 0) | (On(settings, "ds") ? 4 : 0)
                        | (On(settings, "fp") ? 4096 : 0) | (On(settings, "dh") ? 8192 : 0) | (On(settings, "th") ? 16384 : 0);
                }
                store.Save();
                return Envelope(settings.DeepClone());
            }
        }

        private static bool On(JsonObject settings, string key) => settings[key]!.GetValue<bool>();

        // Galleries, favourites and download history

        private IResult Galleries(HttpContext c)
        {
            var caller = Caller(c, TokenKind.Session);
            if (caller == null)
            {
                return Unauthorized();
            }

            lock (store.Gate)
            {
                store.DefaultGalleryOf(caller.UserId);
                return Envelope(new JsonObject
                {
                    ["g"] = new JsonArray(store.State.Galleries.Where(g => g.OwnerId == caller.UserId).Select(g => (JsonNode)new JsonObject
                    {
                        ["i"] = g.Id,
                        ["n"] = g.Name,
                        ["is"] = g.IsSystem,
                        ["pc"] = store.State.GalleryPosts.Count(p => p.GalleryId == g.Id && p.Kind == "favorites"),
                        ["pl"] = store.Data.GalleryPostsLimit,
                        ["o"] = g.OwnerId
                    }).ToArray())
                });
            }
        }

        /// <summary>The caller's gallery named by "g" and "o" in the body or query, or null.</summary>
        private Gallery GalleryOf(TokenClaims caller, long? galleryId, long? ownerId)
            => store.State.Galleries.FirstOrDefault(g => g.Id == galleryId && g.OwnerId == ownerId && g.OwnerId == caller.UserId);

        private async Task<IResult> AddPost(HttpContext c, string kind)
        {
            var caller = Caller(c, TokenKind.Session);
            if (caller == null)
            {
                return Unauthorized();
            }

            var body = await Body(c).ConfigureAwait(false);
            var postId = Number(body["p"], "pid");
            var fqdn = Text(body["b"], "f");
            if (postId == null || fqdn == null)
            {
                return Fail(400, "A post and its site are required.");
            }

            lock (store.Gate)
            {
                var gallery = GalleryOf(caller, Number(body, "g"), Number(body, "o"));
                if (gallery == null)
                {
                    return Fail(404, "Unknown gallery.");
                }

                var posts = store.State.GalleryPosts.Where(p => p.Kind == kind && p.GalleryId == gallery.Id).ToList();
                var existing = posts.FirstOrDefault(p => p.Fqdn == fqdn && p.PostId == postId);
                if (existing == null && posts.Count >= store.Data.GalleryPostsLimit)
                {
                    return Fail(409, "The gallery is full.");
                }

                if (existing == null)
                {
                    store.State.GalleryPosts.Add(existing = new GalleryPost { Kind = kind, GalleryId = gallery.Id, Fqdn = fqdn, PostId = postId.Value });
                }
                existing.BooruName = Text(body["b"], "n");
                existing.Post = body["p"].DeepClone();
                existing.Search = body["s"]?.DeepClone();
                existing.AddedTicks = store.NextTicks();
                store.Save();
                return Envelope(new JsonObject { ["ac"] = posts.Contains(existing) ? 0 : 1, ["g"] = gallery.Id });
            }
        }

        private async Task<IResult> DeletePost(HttpContext c, string kind)
        {
            var caller = Caller(c, TokenKind.Session);
            if (caller == null)
            {
                return Unauthorized();
            }

            var body = await Body(c).ConfigureAwait(false);
            lock (store.Gate)
            {
                var gallery = GalleryOf(caller, Number(body, "g"), Number(body, "o"));
                if (gallery == null)
                {
                    return Fail(404, "Unknown gallery.");
                }

                var fqdn = Text(body["b"], "f");
                var postId = Number(body, "p");
                var removed = store.State.GalleryPosts.RemoveAll(p => p.Kind == kind && p.GalleryId == gallery.Id && p.Fqdn == fqdn && p.PostId == postId);
                store.Save();
                return Envelope(new JsonObject { ["dc"] = removed, ["g"] = gallery.Id });
            }
        }

        /// <summary>
        /// One bit per asked post, in the order asked (groups, then ids), most significant bit
        /// first, padded to whole bytes; base64.
        /// </summary>
        private async Task<IResult> CheckIfPresent(HttpContext c, string kind)
        {
            var caller = Caller(c, TokenKind.Session);
            if (caller == null)
            {
                return Unauthorized();
            }

            var body = await Body(c).ConfigureAwait(false);
            lock (store.Gate)
            {
                var gallery = GalleryOf(caller, Number(body, "g"), Number(body, "o"));
                if (gallery == null)
                {
                    return Fail(404, "Unknown gallery.");
                }

                var present = store.State.GalleryPosts.Where(p => p.Kind == kind && p.GalleryId == gallery.Id)
                    .Select(p => (p.Fqdn, p.PostId)).ToHashSet();
                var bits = new List<bool>();
                foreach (var group in body["pg"] as JsonArray ?? new JsonArray())
                {
                    var fqdn = Text(group?["b"], "f");
                    foreach (var id in group?["p"] as JsonArray ?? new JsonArray())
                    {
                        bits.Add(present.Contains((fqdn, id.GetValue<long>())));
                    }
                }

                var bytes = new byte[(bits.Count + 7) / 8];
                for (var i = 0; i < bits.Count; i++)
                {
                    if (bits[i])
                    {
                        bytes[i / 8] |= (byte)(0x80 >> (i % 8));
                    }
                }
                return Envelope(Convert.ToBase64String(bytes));
            }
        }

        private IResult GalleryPosts(HttpContext c, string kind)
        {
            var caller = Caller(c, TokenKind.Session);
            if (caller == null)
            {
                return Unauthorized();
            }

            var query = c.Request.Query;
            var page = Math.Max(1, int.TryParse(query["page"], out var p) ? p : 1);
            var limit = Math.Clamp(int.TryParse(query["limit"], out var l) ? l : 20, 1, 200);
            var terms = ((string)query["tags"] ?? "").Split(new[] { ' ', '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(TagServices.Normalize).ToList();

            lock (store.Gate)
            {
                var gallery = GalleryOf(caller, long.TryParse(query["g"], out var g) ? g : null, long.TryParse(query["o"], out var o) ? o : null);
                if (gallery == null)
                {
                    return Fail(404, "Unknown gallery.");
                }

                var items = store.State.GalleryPosts
                    .Where(x => x.Kind == kind && x.GalleryId == gallery.Id && Matches(x.Post, terms))
                    .OrderByDescending(x => x.AddedTicks)
                    .Skip((page - 1) * limit).Take(limit)
                    .Select(x => (JsonNode)new JsonObject
                    {
                        ["p"] = x.Post?.DeepClone(),
                        ["b"] = new JsonObject { ["n"] = x.BooruName, ["f"] = x.Fqdn },
                        ["a"] = x.AddedTicks
                    });
                return Results.Json(new JsonArray(items.ToArray()), Plain);
            }
        }

        /// <summary>Every term is one of the post's tags ("t" of ImageDataItem); "-term" is not.</summary>
        private static bool Matches(JsonNode post, List<string> terms)
        {
            var tags = (post?["t"] as JsonArray ?? new JsonArray())
                .Select(t => Text(t, "t")).Where(t => t != null).Select(TagServices.Normalize).ToHashSet();
            return terms.All(t => t.StartsWith('-') ? !tags.Contains(t.Substring(1)) : tags.Contains(t));
        }
    }
}
