/*
 * Forces every response passing through the named client's pipeline to be read as JSON by
 * overwriting its content type after the inner handlers return.
 */
namespace Microsoft.Extensions.DependencyInjection;
using System.Net.Http.Headers;

/// <summary>
/// To fix the missing application/json content mime type from CMP
/// <![CDATA[
/// Http/1.1 200
/// Date: Tue, 14 Apr 2026 06:45:46 GMT
/// Content-Length: 1389
/// ]]>
/// </summary>
internal sealed class CmpJsonContentHandler : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);
        // The content type is always replaced, so ReadFromJsonAsync in CmpClient accepts the body
        // even when the header is missing or names another type.
        response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        return response;
    }
}
