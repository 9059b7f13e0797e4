/*
 * Declares the lineage operations that list, add and remove records of where an asset is used. A
 * null options argument means the registered defaults are used.
 */
namespace EPiServer.Cms.DamIntegration.CmpClient;

internal interface ICmpLineageClient
{
    Task<T> List<T>(object extraData, CmpClientOptions? cmpClientOptions = null);

    /// <summary>
    /// AssetId is in GUID
    /// </summary>
    Task<T> Track<T>(string assetId, object extraData, CmpClientOptions? cmpClientOptions = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// AssetId is in GUID
    /// </summary>
    Task<T> UnTrack<T>(string assetId, string trackingId, object extraData, CmpClientOptions? cmpClientOptions = null, CancellationToken cancellationToken = default);
}
