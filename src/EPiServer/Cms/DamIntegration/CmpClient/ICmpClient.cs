/*
 * Declares the generic send contract: a path relative to the API URL, an HTTP method and a body
 * object, optionally with per-call options. The JSON response is deserialized into T.
 */
namespace EPiServer.Cms.DamIntegration.CmpClient;

internal interface ICmpClient
{
    /// <summary>
    /// Send request to the API based upon the default option.
    /// </summary>
    Task<T> SendAsync<T>(string relativeUri, HttpMethod method, object extraData);

    Task<T> SendAsync<T>(CmpClientOptions cmpClientOptions, string relativeUri, HttpMethod method, object extraData, CancellationToken cancellationToken = default);

    /// <summary>
    /// Send request to the API based on the option.
    /// </summary>
    /// <remarks>will automatically set method to POST</remarks>
    Task<T> PostAsync<T>(string relativeUri, object extraData);
}
