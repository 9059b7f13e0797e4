/*
 * Follows one redirect by hand, because the primary handler has automatic redirects turned off.
 * Several of the listed names are aliases for the same codes, so the check covers 301, 302, 303,
 * 307 and 308. A copy of the request is sent to the Location header, resolved against the request
 * URI; the credential headers are copied only when the scheme, host and port stay the same. Only
 * one hop is followed, and a second redirect response is returned as it is.
 */
namespace Microsoft.Extensions.DependencyInjection;

using System.Net;

/// <summary>
/// For 308 that we need to handle in CMP. Since base URI is not set.
/// </summary>
internal sealed class CmpRedirectHandler : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);

        if (response.StatusCode == HttpStatusCode.Moved ||
            response.StatusCode == HttpStatusCode.MovedPermanently ||
            response.StatusCode == HttpStatusCode.Found ||
            response.StatusCode == HttpStatusCode.Redirect ||
            response.StatusCode == HttpStatusCode.RedirectMethod ||
            response.StatusCode == HttpStatusCode.TemporaryRedirect ||
            response.StatusCode == HttpStatusCode.RedirectKeepVerb ||
            response.StatusCode == HttpStatusCode.PermanentRedirect)
        {
            // When Location is null, CloneRequest falls back to the original request URI, so the
            // same address is requested again.
            var newRequest = CloneRequest(request, response.Headers.Location is { } location ? new Uri(request.RequestUri!, location) : null);
            response.Dispose();
            return await base.SendAsync(newRequest, cancellationToken);
        }
        return response;
    }

    public static HttpRequestMessage CloneRequest(HttpRequestMessage req, Uri? redirectedUri = null)
    {
        // Content is assigned by reference, so the original and the clone hold the same content
        // instance, including its content headers.
        var clone = new HttpRequestMessage(req.Method, redirectedUri ?? req.RequestUri)
        {
            Content = req.Content,
            Version = req.Version,
        };

        foreach (var prop in req.Options)
        {
            clone.Options.TryAdd(prop.Key, prop.Value);
        }

        bool sameOrigin = Uri.Compare(clone.RequestUri, req.RequestUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        foreach (var h in req.Headers)
        {
            if (sameOrigin || (h.Key != "Authorization" && h.Key != "X-USER-SSO-ID"))
            {
                clone.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
        }

        return clone;
    }
}
