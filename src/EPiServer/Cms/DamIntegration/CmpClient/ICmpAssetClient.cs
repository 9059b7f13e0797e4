/*
 * Declares lookups of asset metadata by asset id, optionally with a request body.
 */
namespace EPiServer.Cms.DamIntegration.CmpClient;

internal interface ICmpAssetClient
{
    Task<T?> GetAssetMetadataById<T>(Guid id);

    Task<T?> GetAssetMetadataById<T>(Guid id, object extraData);
}
