/*
 * Implements all three client interfaces over one named HttpClient. Public calls resolve per-call
 * or default options and then pass into the internal SendAsync, which builds the request,
 * serializes the body, attaches authentication and deserializes the JSON response. Authentication
 * is chosen on each call. When UserId is set it is sent as a user header. Otherwise the client
 * credentials are either signed with HMAC or exchanged for a bearer token, which is cached in
 * memory per client id. Non-success statuses surface as HttpRequestException.
 */
namespace EPiServer.Cms.DamIntegration.CmpClient;

using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

internal sealed class CmpClient : ICmpClient, ICmpLineageClient, ICmpAssetClient
{
    /// <summary>
    /// This is the prefix of the token cache key; the client id is appended so that different
    /// credentials keep separate tokens.
    /// </summary>
    private const string AuthCacheKey = "CmpTrackingClientAuthenticationHeaderToken";
    private readonly CmpClientOptions _defaultOptions;
    private readonly IMemoryCache _cache;
    private readonly IHttpClientFactory _httpClientFactory;
    internal static readonly string CmpOpenApiClientNamed = "CmpOpenApiClientNamed";

    public CmpClient(
        IOptions<CmpClientOptions> options,
        IMemoryCache cache,
        IHttpClientFactory httpClientFactory)
    {
        _defaultOptions = options.Value;
        _cache = cache;
        _httpClientFactory = httpClientFactory;
    }

    public async Task<T> SendAsync<T>(string relativeUri, HttpMethod method, object extraData)
    {
        return await SendAsync<T>(null, relativeUri, method, extraData, CancellationToken.None);
    }

    public async Task<T> SendAsync<T>(CmpClientOptions? cmpClientOptions, string relativeUri, HttpMethod method, object extraData, CancellationToken cancellationToken = default)
    {
        // Null means the registered defaults are used. Because this copy lists each property by
        // hand, a property added to CmpClientOptions must also be added here, or it keeps its
        // initializer value.
        cmpClientOptions ??= new CmpClientOptions
        {
            ClientId = _defaultOptions.ClientId,
            ClientSecret = _defaultOptions.ClientSecret,
            DegradedMode = _defaultOptions.DegradedMode,
            UserId = _defaultOptions.UserId,
            UseHmacAuthentication = _defaultOptions.UseHmacAuthentication,
            ApiUrl = _defaultOptions.ApiUrl,
            TokenUrl = _defaultOptions.TokenUrl
        };

        return await SendAsync<T>(
            CmpOpenApiClientNamed,
            cmpClientOptions.TokenUrl,
            cmpClientOptions,
            relativeUri,
            method,
            extraData,
            cancellationToken);
    }

    internal async Task<T> SendAsync<T>(
        string httpClientName,
        Uri tokenUrl,
        CmpClientOptions cmpClientOptions,
        string relativeUri,
        HttpMethod method,
        object extraData,
        CancellationToken cancellationToken = default)
    {
        // The URI stays relative, and HttpClient resolves it against BaseAddress when the request
        // is sent.
        using HttpRequestMessage request = new HttpRequestMessage(method, relativeUri);
        HttpClient httpClient = _httpClientFactory.CreateClient(httpClientName);

        // Keep the named client's base address in sync when a call uses a different API URL.
        if (cmpClientOptions.ApiUrl != _defaultOptions.ApiUrl)
        {
            // CreateClient returns a new HttpClient on every call, so this change affects only
            // this request and happens before its first send.
            httpClient.BaseAddress = cmpClientOptions.ApiUrl;
        }

        if (extraData != null)
        {
            // The two branches name properties differently. JsonSerializer.Serialize with default
            // options keeps property names as declared, for example UserName, while
            // JsonContent.Create uses web defaults and writes userName.
            if (cmpClientOptions.DegradedMode)
            {
                request.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(extraData), Encoding.UTF8, "application/json");
            }
            else
            {
                request.Content = JsonContent.Create(extraData);
            }
        }

        // Set Authentication header
        await AuthenticateRequest(httpClient, tokenUrl, cmpClientOptions, request);

        // Send the request
        using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken);

        // if status code is not 2xx, throw HttpRequestException
        response.EnsureSuccessStatusCode();

        // An explicit Content-Length of zero returns default(T) without parsing. A missing length
        // still goes to the deserializer.
        return response.Content.Headers.ContentLength == 0 ? default : await response.Content.ReadFromJsonAsync<T>(cancellationToken);
    }

    public async Task<T> PostAsync<T>(string relativeUri, object extraData)
    {
        return await SendAsync<T>(relativeUri, HttpMethod.Post, extraData);
    }

    public async Task<T> List<T>(object extraData, CmpClientOptions? cmpClientOptions = null)
    {
        return await SendAsync<T>(cmpClientOptions, "asset-lineages", HttpMethod.Get, extraData);
    }

    public async Task<T> Track<T>(string assetId, object extraData, CmpClientOptions? cmpClientOptions = null, CancellationToken cancellationToken = default)
    {
        return await SendAsync<T>(cmpClientOptions, $"assets/{assetId:N}/lineages", HttpMethod.Post, extraData, cancellationToken);
    }

    public async Task<T> UnTrack<T>(string assetId, string trackingId, object extraData, CmpClientOptions? cmpClientOptions = null, CancellationToken cancellationToken = default)
    {
        return await SendAsync<T>(cmpClientOptions, $"assets/{assetId:N}/lineages/{trackingId}", HttpMethod.Delete, extraData, cancellationToken);
    }

    public async Task<T?> GetAssetMetadataById<T>(Guid id)
    {
        return await SendAsync<T>($"asset-urls/{id:N}", HttpMethod.Get, null);
    }

    public async Task<T?> GetAssetMetadataById<T>(Guid id, object extraData)
    {
        return await SendAsync<T>($"asset-urls/{id:N}", HttpMethod.Get, extraData);
    }

    /// <summary>
    /// UserId takes priority even when client credentials are also set. ClientId and ClientSecret
    /// are required only when UserId is empty.
    /// </summary>
    private async Task AuthenticateRequest(HttpClient httpClient, Uri tokenUrl, CmpClientOptions option, HttpRequestMessage request)
    {
        if (!string.IsNullOrEmpty(option.UserId))
        {
            // trusted subsystem
            request.Headers.Add("X-USER-SSO-ID", option.UserId);
        }
        else
        {
            if (string.IsNullOrWhiteSpace(option.ClientId) ||
                string.IsNullOrWhiteSpace(option.ClientSecret))
            {
                // This check runs per call rather than at startup, because the data annotations
                // validate only TokenUrl and ApiUrl.
                throw new ArgumentNullException(nameof(option), $"Client Id and Client Secret are required in {nameof(CmpClientOptions)}.");
            }

            // The HMAC path builds the header as a single scheme-and-parameter string and parses
            // it back. The bearer path gets a ready-made header from the cache.
            request.Headers.Authorization = option.UseHmacAuthentication
                ? AuthenticationHeaderValue.Parse(await GetHmacHeaderAsync(request, httpClient, option.ClientId, option.ClientSecret))
                : await GetAccessToken(httpClient, tokenUrl, option);
        }
    }

    /// <summary>
    /// The secret is decoded from Base64 when possible; otherwise its UTF-8 bytes are used. The
    /// signed string joins key, method, path, millisecond epoch, nonce and the Base64 MD5 of the
    /// body without separators.
    /// </summary>
    private static string GenerateEpiHmacHeader(
        string method,
        string url,
        string body,
        string key,
        string base64Secret)
    {
        byte[] secretBytes;
        try
        {
            secretBytes = Convert.FromBase64String(base64Secret);
        }
        catch (FormatException)
        {
            secretBytes = Encoding.UTF8.GetBytes(base64Secret);
        }

        // Relative path from host URL
        Uri uri = new Uri(url);

        // Only the path is signed, not the host or the query. For example, a URL whose path is
        // /v3/asset-urls/abc and which has the query ?x=1 is signed as /v3/asset-urls/abc.
        var relativePath = uri.AbsolutePath;
        long epoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A GUID in N format is 32 hex digits, and the first 12 of them form the nonce.
        string nonce = Guid.NewGuid().ToString("N")[..12];
        string base64Md5 = Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(body ?? "")));

        string input = key + method + relativePath + epoch.ToString() + nonce + base64Md5;
        byte[] inputData = Encoding.UTF8.GetBytes(input);

        string base64Signature = Convert.ToBase64String(HMACSHA256.HashData(secretBytes, inputData));
        return $"epi-hmac {key}:{epoch}:{nonce}:{base64Signature}";
    }

    internal async static Task<string> GetHmacHeaderAsync(HttpRequestMessage request, HttpClient httpClient, string appKey, string secretKey)
    {
        string requestBody = request.Content == null ? string.Empty : await request.Content.ReadAsStringAsync();
        // Relative request URIs are combined with BaseAddress, which must be set by this point.
        string requestUrl = request.RequestUri?.IsAbsoluteUri ?? false ? request.RequestUri.ToString() : new Uri(httpClient.BaseAddress!, request.RequestUri).ToString();

        return GenerateEpiHmacHeader(request.Method.Method, requestUrl, requestBody, appKey, secretKey);
    }

    private async Task<AuthenticationHeaderValue> GetAccessToken(HttpClient httpClient, Uri tokenUrl, CmpClientOptions option)
    {
        string tokenCacheKey = $"{AuthCacheKey}:{option.ClientId}";
        // On a cache miss, the client id, secret and client_credentials grant type are posted as
        // JSON to the token URL, and a failing status throws.
        return await _cache.GetOrCreateAsync(tokenCacheKey, async (entry) =>
        {
            var token = new { client_id = option.ClientId, client_secret = option.ClientSecret, grant_type = "client_credentials" };
            using var result = await httpClient.PostAsJsonAsync(tokenUrl, token);

            result.EnsureSuccessStatusCode();

            var bearer = await result.Content.ReadFromJsonAsync<BearerToken>() ?? throw new InvalidOperationException("Token response was empty");
            // The entry expires 30 seconds before the token does. For example, an Expires_In of
            // 3600 keeps the token cached for 3570 seconds.
            entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(bearer.Expires_In - 30); // limit the access token by 30 sec
            return new AuthenticationHeaderValue(bearer.Token_Type, bearer.Access_Token);
        }) ?? throw new InvalidOperationException("Failed to retrieve access token.");
    }

    /// <summary>
    /// ReadFromJsonAsync uses web defaults, which match names case-insensitively, so a field such
    /// as access_token maps to Access_Token.
    /// </summary>
    private record BearerToken(string Token_Type, string Access_Token, int Expires_In);
}
