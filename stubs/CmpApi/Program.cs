/*
 * Stand-in for the CMP API and its token server, so that the library can be run where neither can
 * be reached. It serves only the routes that CmpClient calls: the token endpoint issues bearer
 * tokens to the one configured client, every route under /v3/ accepts the user SSO header, an
 * issued token or an epi-hmac signature, lineages are kept in memory, and asset metadata comes
 * from assets.json beside this file.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();

string clientId = app.Configuration["Client:Id"]!;
string clientSecret = app.Configuration["Client:Secret"]!;
var tokens = new ConcurrentDictionary<string, DateTimeOffset>();
var lineages = new ConcurrentDictionary<string, JsonObject>();
var assets = JsonSerializer.Deserialize<Asset[]>(
        File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "assets.json")), JsonSerializerOptions.Web)!
    .ToDictionary(asset => Guid.Parse(asset.Id));

app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/v3"))
    {
        context.Request.EnableBuffering();
        string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
        context.Request.Body.Position = 0;
        if (!Authenticated(context.Request, body))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
    }
    await next();
});

app.MapPost("/o/oauth2/v1/token", (TokenRequest request) =>
{
    if (request.client_id != clientId || request.client_secret != clientSecret || request.grant_type != "client_credentials")
    {
        return Results.Unauthorized();
    }
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = DateTimeOffset.UtcNow.AddSeconds(3600);
    return Results.Json(new { token_type = "Bearer", access_token = token, expires_in = 3600 });
});

app.MapPost("/v3/assets/{assetId}/lineages", (string assetId, JsonObject lineage) =>
{
    if (!Guid.TryParse(assetId, out var id) || !assets.ContainsKey(id))
    {
        return Results.NotFound();
    }
    string trackingId = Guid.NewGuid().ToString("N");
    lineage["trackingId"] = trackingId;
    lineage["assetId"] = assetId;
    lineages[trackingId] = lineage;
    return Results.Json(lineage);
});

app.MapGet("/v3/asset-lineages", async (HttpRequest request) =>
{
    string body = await new StreamReader(request.Body).ReadToEndAsync();
    JsonObject filter = body.Length > 0 ? JsonNode.Parse(body)!.AsObject() : new JsonObject();
    return Results.Json(lineages.Values.Where(lineage => filter.All(field => JsonNode.DeepEquals(lineage[field.Key], field.Value))));
});

app.MapDelete("/v3/assets/{assetId}/lineages/{trackingId}", (string assetId, string trackingId) =>
    lineages.TryGetValue(trackingId, out var lineage) && (string?)lineage["assetId"] == assetId && lineages.TryRemove(trackingId, out _)
        ? Results.Json(lineage)
        : Results.NotFound());

app.MapGet("/v3/asset-urls/{id}", (string id) =>
    Guid.TryParseExact(id, "N", out var guid) && assets.TryGetValue(guid, out var asset) ? Results.Json(asset) : Results.NotFound());

app.Run();

// Accepts what CmpClient sends: the X-USER-SSO-ID header, a bearer token issued above that has not
// expired, or an epi-hmac header signed with the configured client's secret over the request body.
bool Authenticated(HttpRequest request, string body)
{
    if (request.Headers.ContainsKey("X-USER-SSO-ID"))
    {
        return true;
    }
    string[] authorization = request.Headers.Authorization.ToString().Split(' ', 2);
    if (authorization is ["Bearer", var token])
    {
        return tokens.TryGetValue(token, out var expires) && expires > DateTimeOffset.UtcNow;
    }
    if (authorization is not ["epi-hmac", var parameter] || parameter.Split(':') is not [var key, var epoch, var nonce, var signature] || key != clientId)
    {
        return false;
    }
    byte[] secret;
    try
    {
        secret = Convert.FromBase64String(clientSecret);
    }
    catch (FormatException)
    {
        secret = Encoding.UTF8.GetBytes(clientSecret);
    }
    string bodyMd5 = Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(body)));
    string signed = key + request.Method + request.Path.Value + epoch + nonce + bodyMd5;
    return Convert.ToBase64String(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(signed))) == signature;
}

record TokenRequest(string? client_id, string? client_secret, string? grant_type);

record Asset(string Id, string Title, string Url);
