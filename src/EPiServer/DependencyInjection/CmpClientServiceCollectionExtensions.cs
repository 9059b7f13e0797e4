/*
 * Registers the client in three steps. Options are bound from the configuration section and then
 * passed to the caller's delegate, and they are validated at startup. A named HttpClient is then
 * built on a socket handler with redirects disabled, wrapped by the JSON and redirect handlers.
 * Finally, the memory cache that holds bearer tokens is added where absent, and each of the three
 * client interfaces is mapped to CmpClient.
 */
namespace EPiServer.DependencyInjection;

using System.Net.Http.Headers;
using EPiServer.Cms.DamIntegration.CmpClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

internal static class CmpClientServiceCollectionExtensions
{
    /// <summary>
    /// "Dalnonix:Cmp:Client"
    /// </summary>
    internal static readonly string CmpClientSectionPath = "Dalnonix:Cmp:Client";

    /// <summary>
    /// Add CmpClient via service collections
    /// Intended to be used with <see cref="Microsoft.Extensions.Configuration"/> as <see cref="CmpClientOptions"/> data is retrieved from appsettings by default.
    /// </summary>
    /// <param name="services"></param>
    /// <returns></returns>
    public static IServiceCollection AddDalnonixCmpClient(this IServiceCollection services) => services.AddDalnonixCmpClient(_ => { });

    /// <summary>
    /// Add CmpClient via service collections
    /// </summary>
    /// <param name="services"></param>
    /// <param name="options"></param>
    /// <returns></returns>
    public static IServiceCollection AddDalnonixCmpClient(this IServiceCollection services, Action<CmpClientOptions> options)
    {
        // Configuration binding is registered before the delegate below, so values set in code
        // override the configuration section. Validation runs after both have been applied.
        services
            .AddOptions<CmpClientOptions>()
            .BindConfiguration(CmpClientSectionPath)
            .ValidateDataAnnotations()
            .ValidateOnStart();

        services.Configure(options);

        services.TryAddCmpClient();

        return services;
    }

    private static IServiceCollection TryAddCmpClient(this IServiceCollection services)
    {
        // These handlers are registered as transient so that each handler pipeline the factory
        // builds gets its own instances.
        services.TryAddTransient<CmpJsonContentHandler>();
        services.TryAddTransient<CmpRedirectHandler>();

        // The first handler added is the outermost one, so the JSON content type is set on
        // whatever the redirect handler returns, including the response to a resent request.
        services
            .AddHttpClient(
                CmpClient.CmpOpenApiClientNamed,
                (sp, client) =>
                {
                    // Options are read each time a client is created, so BaseAddress follows the
                    // validated ApiUrl.
                    CmpClientOptions option = sp.GetRequiredService<IOptions<CmpClientOptions>>().Value;

                    client.BaseAddress = option.ApiUrl;
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                })
            .ConfigurePrimaryHttpMessageHandler(() =>
            {
                // Redirect responses must reach CmpRedirectHandler unchanged so that it can resend
                // them itself.
                return new SocketsHttpHandler
                {
                    AllowAutoRedirect = false
                };
            })
            .AddHttpMessageHandler<CmpJsonContentHandler>()
            .AddHttpMessageHandler<CmpRedirectHandler>();

        services.AddMemoryCache();

        // Each interface gets its own singleton CmpClient instance, and TryAdd leaves any earlier
        // registration in place.
        services.TryAddSingleton<ICmpClient, CmpClient>();
        services.TryAddSingleton<ICmpLineageClient, CmpClient>();
        services.TryAddSingleton<ICmpAssetClient, CmpClient>();

        return services;
    }
}
