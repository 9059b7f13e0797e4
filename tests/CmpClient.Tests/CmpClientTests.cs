/*
 * Tests the CMP client registration and its HTTP behaviour against a loopback server that records
 * every request. Each test builds a fresh service provider through Services, which writes the
 * settings into an in-memory configuration under the Dalnonix:Cmp:Client section and calls
 * AddDalnonixCmpClient. A test sets _answer to shape the server's replies, makes calls through the
 * client interfaces, then checks the recorded method, path, body and headers. xUnit creates one
 * instance per test and disposes it afterwards, so each test has its own server and request list.
 */
namespace CmpClient.Tests;

using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EPiServer.Cms.DamIntegration.CmpClient;
using EPiServer.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

public sealed class CmpClientTests : IDisposable
{
    private readonly LoopbackServer _server;
    /// <summary>
    /// The server reads this field on every request, so a test can reassign it before or between
    /// calls; by default each request gets status 200 and an empty JSON object.
    /// </summary>
    private Func<RecordedRequest, HttpListenerResponse, string> _answer = (_, _) => "{}";

    /// <summary>
    /// The lambda reads _answer when a request arrives instead of capturing the delegate once,
    /// which is what lets later reassignments take effect.
    /// </summary>
    public CmpClientTests() => _server = new LoopbackServer((request, response) => _answer(request, response));

    public void Dispose() => _server.Dispose();

    private record Lineage(string TrackingId);

    private record Line(string ContentId);

    private ServiceProvider Services(Dictionary<string, string?>? settings = null, Action<CmpClientOptions>? options = null)
    {
        // The defaults point ApiUrl at /v3/ and TokenUrl at /token on the loopback server; the
        // first theory case below pairs this ClientSecret with the signing key "secret".
        var values = new Dictionary<string, string?>
        {
            ["ApiUrl"] = $"{_server.Url}v3/",
            ["TokenUrl"] = $"{_server.Url}token",
            ["ClientId"] = "client",
            ["ClientSecret"] = "c2VjcmV0",
        };
        // Entries from settings replace or add keys, so a test can, for example, blank
        // ClientSecret or set UseHmacAuthentication to false; a null settings argument leaves the
        // defaults.
        foreach (var (key, value) in settings ?? [])
        {
            values[key] = value;
        }
        var services = new ServiceCollection();
        // The key prefix places the values in the section the registration binds, which the first
        // test checks through the request paths.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(values.ToDictionary(pair => $"Dalnonix:Cmp:Client:{pair.Key}", pair => pair.Value))
            .Build());
        // The overload with a delegate is used only when one is given, so the first test can show
        // the delegate's value winning over the bound section.
        return options == null ? services.AddDalnonixCmpClient().BuildServiceProvider() : services.AddDalnonixCmpClient(options).BuildServiceProvider();
    }

    /// <summary>
    /// Each call builds a new provider, so two clients created this way in one test share no
    /// registered services.
    /// </summary>
    private T Client<T>(Dictionary<string, string?>? settings = null) where T : notnull => Services(settings).GetRequiredService<T>();

    [Fact]
    public async Task Registration_BindsTheSectionLetsTheDelegateOverrideItAndValidatesApiUrl()
    {
        await Services().GetRequiredService<ICmpLineageClient>().List<JsonElement>(null!);
        // The delegate's ApiUrl replaces the configured one, so this request is expected under
        // /other/ instead of /v3/.
        await Services(options: o => o.ApiUrl = new Uri($"{_server.Url}other/")).GetRequiredService<ICmpLineageClient>().List<JsonElement>(null!);

        Assert.Equal(["/v3/asset-lineages", "/other/asset-lineages"], _server.Requests.Select(r => r.Path));
        // A null ApiUrl fails options validation as soon as a client is resolved, before any
        // request is sent.
        Assert.Throws<OptionsValidationException>(() => Services(options: o => o.ApiUrl = null!).GetRequiredService<ICmpAssetClient>());
    }

    [Fact]
    public async Task Track_PostsTheCamelCaseBodyToTheAssetsLineagesAndReadsTheAnswer()
    {
        _answer = (_, _) => """{"trackingId":"t1"}""";

        // The Line record is expected to go out as contentId, and the camelCase trackingId in the
        // answer fills the Lineage record.
        var lineage = await Client<ICmpLineageClient>().Track<Lineage>("a1", new Line("page"));

        var request = Assert.Single(_server.Requests);
        Assert.Equal(("POST", "/v3/assets/a1/lineages", """{"contentId":"page"}"""), (request.Method, request.Path, request.Body));
        Assert.Equal("t1", lineage.TrackingId);
    }

    [Fact]
    public async Task UnTrack_DeletesTheTrackedLineage()
    {
        await Client<ICmpLineageClient>().UnTrack<JsonElement>("a1", "t1", null!);

        var request = Assert.Single(_server.Requests);
        Assert.Equal(("DELETE", "/v3/assets/a1/lineages/t1"), (request.Method, request.Path));
    }

    [Fact]
    public async Task List_GetsTheAssetLineagesWithTheBody()
    {
        // The filter travels as a body on a GET; the loopback server reads and records bodies
        // whatever the method.
        await Client<ICmpLineageClient>().List<JsonElement>(new Line("page"));

        var request = Assert.Single(_server.Requests);
        Assert.Equal(("GET", "/v3/asset-lineages", """{"contentId":"page"}"""), (request.Method, request.Path, request.Body));
    }

    [Fact]
    public async Task GetAssetMetadataById_GetsTheAssetUrlByTheIdInNFormatWithoutABody()
    {
        var id = Guid.NewGuid();
        _answer = (_, _) => """{"trackingId":"asset"}""";

        var metadata = await Client<ICmpAssetClient>().GetAssetMetadataById<Lineage>(id);

        var request = Assert.Single(_server.Requests);
        // The "N" format gives the 32 hex digits without hyphens, and the empty string asserts
        // that no body was sent.
        Assert.Equal(("GET", $"/v3/asset-urls/{id:N}", ""), (request.Method, request.Path, request.Body));
        Assert.Equal("asset", metadata!.TrackingId);
    }

    [Fact]
    public async Task GenericSend_PostsAndSendsToTheApiUrlOfThePerCallOptions()
    {
        var client = Client<ICmpClient>();

        await client.PostAsync<JsonElement>("things", new Line("page"));
        // The per-call options change the base address for this request only; the earlier call
        // still goes to /v3/.
        await client.SendAsync<JsonElement>(new CmpClientOptions { ApiUrl = new Uri($"{_server.Url}other/"), UserId = "alice" }, "things/1", HttpMethod.Put, new Line("page"));

        Assert.Equal([("POST", "/v3/things"), ("PUT", "/other/things/1")], _server.Requests.Select(r => (r.Method, r.Path)));
    }

    [Fact]
    public async Task Authentication_UserIdSendsTheSsoHeaderAndNoAuthorization()
    {
        await Client<ICmpClient>(new() { ["UserId"] = "alice" }).PostAsync<JsonElement>("things", new Line("page"));

        var request = Assert.Single(_server.Requests);
        // NameValueCollection returns null for a missing header, so the null here asserts that no
        // Authorization header was sent.
        Assert.Equal(("alice", null), (request.Headers["X-USER-SSO-ID"], request.Headers["Authorization"]));
    }

    [Theory]
    [InlineData("c2VjcmV0", "secret")]
    [InlineData("not base64!", "not base64!")]
    public async Task Authentication_HmacSignsKeyMethodPathEpochNonceAndBodyHashWithTheSecret(string secret, string signingKey)
    {
        await Client<ICmpClient>(new() { ["ClientSecret"] = secret }).PostAsync<JsonElement>("things", new Line("page"));

        // With no UserId and default settings, the test expects an epi-hmac header of the form
        // key:epoch:nonce:signature.
        string authorization = Assert.Single(_server.Requests).Headers["Authorization"]!;
        Assert.StartsWith("epi-hmac client:", authorization);
        string[] parts = authorization["epi-hmac ".Length..].Split(':');
        string bodyHash = Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes("""{"contentId":"page"}""")));
        // The signed text is key, method, path, epoch, nonce and the Base64 MD5 of the body,
        // joined without separators, e.g. "clientPOST/v3/things" then the epoch, nonce and hash;
        // the two cases show a Base64 secret used decoded and a non-Base64 one used as raw UTF-8.
        byte[] signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(signingKey), Encoding.UTF8.GetBytes($"clientPOST/v3/things{parts[1]}{parts[2]}{bodyHash}"));
        Assert.Equal(Convert.ToBase64String(signature), parts[3]);
    }

    [Fact]
    public async Task Authentication_BearerPostsTheClientCredentialsOnceAndReusesTheCachedToken()
    {
        // Only /token gets a token answer; API paths get the empty object.
        _answer = (request, _) => request.Path == "/token" ? """{"token_type":"Bearer","access_token":"tok","expires_in":3600}""" : "{}";
        var client = Client<ICmpClient>(new() { ["UseHmacAuthentication"] = "false" });

        await client.PostAsync<JsonElement>("things", new Line("page"));
        await client.PostAsync<JsonElement>("things", new Line("page"));

        // Three requests for two calls show the token was fetched once and reused.
        Assert.Equal(["/token", "/v3/things", "/v3/things"], _server.Requests.Select(r => r.Path));
        // The secret is posted exactly as configured, not decoded, in snake_case JSON fields.
        Assert.Equal("""{"client_id":"client","client_secret":"c2VjcmV0","grant_type":"client_credentials"}""", _server.Requests[0].Body);
        Assert.All(_server.Requests.Skip(1), request => Assert.Equal("Bearer tok", request.Headers["Authorization"]));
    }

    [Fact]
    public async Task Authentication_WithoutUserIdOrCredentialsThrowsAndSendsNothing()
    {
        // With no UserId and an empty secret, the call throws ArgumentNullException before
        // anything reaches the server.
        var client = Client<ICmpClient>(new() { ["ClientSecret"] = "" });

        await Assert.ThrowsAsync<ArgumentNullException>(() => client.PostAsync<JsonElement>("things", new Line("page")));
        Assert.Empty(_server.Requests);
    }

    [Fact]
    public async Task DegradedMode_SendsPascalCaseNames()
    {
        // DegradedMode switches serialization to the property names as declared.
        await Client<ICmpClient>(new() { ["DegradedMode"] = "true" }).PostAsync<JsonElement>("things", new Line("page"));

        Assert.Equal("""{"ContentId":"page"}""", Assert.Single(_server.Requests).Body);
    }

    [Fact]
    public async Task Errors_ANonSuccessAnswerOrFailingTokenEndpointThrowsAndAnEmptyAnswerGivesDefault()
    {
        _answer = (_, response) => { response.StatusCode = 500; return "{}"; };
        // The first call uses HMAC and fails on the 500 from /v3/things; the second uses a bearer
        // token and fails on /token, never reaching the API, so only two paths are recorded.
        await Assert.ThrowsAsync<HttpRequestException>(() => Client<ICmpClient>().PostAsync<JsonElement>("things", new Line("page")));
        await Assert.ThrowsAsync<HttpRequestException>(() => Client<ICmpClient>(new() { ["UseHmacAuthentication"] = "false" }).PostAsync<JsonElement>("things", new Line("page")));
        Assert.Equal(["/v3/things", "/token"], _server.Requests.Select(r => r.Path));

        _answer = (_, _) => "";
        // A 200 with an empty body yields the default value, which is null for a record type.
        Assert.Null(await Client<ICmpClient>().PostAsync<Lineage>("things", new Line("page")));
    }

    [Fact]
    public async Task Pipeline_ReadsAnAnswerOfAnotherContentTypeAsUtf8Json()
    {
        // The server writes UTF-8 bytes while declaring a Latin-1 charset, so "café" only survives
        // if the answer is read as UTF-8 regardless of the header.
        _answer = (_, response) => { response.ContentType = "text/plain; charset=iso-8859-1"; return """{"trackingId":"café"}"""; };

        Assert.Equal("café", (await Client<ICmpClient>().PostAsync<Lineage>("things", new Line("page"))).TrackingId);
    }

    [Fact]
    public async Task Pipeline_FollowsOneRedirectWithTheSameMethodBodyAndSameOriginCredentialsButNotASecond()
    {
        // Every path except /v3/moved answers 308 with a relative Location, so the first request
        // is redirected once and the second is answered normally.
        _answer = (request, response) =>
        {
            if (request.Path != "/v3/moved")
            {
                response.StatusCode = 308;
                response.RedirectLocation = "/v3/moved";
            }
            return """{"trackingId":"t1"}""";
        };

        var lineage = await Client<ICmpClient>().PostAsync<Lineage>("things", new Line("page"));

        Assert.Equal("t1", lineage.TrackingId);
        Assert.Equal([("POST", "/v3/things"), ("POST", "/v3/moved")], _server.Requests.Select(r => (r.Method, r.Path)));
        // The same Authorization value on both requests shows the credentials were kept for a
        // same-origin redirect.
        Assert.Equal(_server.Requests[0].Headers["Authorization"], _server.Requests[1].Headers["Authorization"]);
        Assert.Equal(_server.Requests[0].Body, _server.Requests[1].Body);

        // This server now redirects every request, so /v3/things leads to /v3/again, whose second
        // 308 is refused; that adds two requests to the earlier two.
        _answer = (_, response) => { response.StatusCode = 308; response.RedirectLocation = $"{_server.Url}v3/again"; return "{}"; };
        await Assert.ThrowsAsync<HttpRequestException>(() => Client<ICmpClient>().PostAsync<Lineage>("things", new Line("page")));
        Assert.Equal(4, _server.Requests.Count);

        // A second loopback server has another port and therefore another origin, so its request
        // is expected without the Authorization header.
        using var other = new LoopbackServer((_, _) => "{}");
        _answer = (_, response) => { response.StatusCode = 308; response.RedirectLocation = $"{other.Url}v3/moved"; return "{}"; };
        await Client<ICmpClient>().PostAsync<JsonElement>("things", new Line("page"));
        Assert.Null(Assert.Single(other.Requests).Headers["Authorization"]);
    }
}
