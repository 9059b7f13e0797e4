/*
 * Holds the connection and authentication settings bound from configuration. Only TokenUrl and
 * ApiUrl are validated, and which credentials are set decides the authentication path in
 * CmpClient.
 */
namespace EPiServer.Cms.DamIntegration.CmpClient;

using System.ComponentModel.DataAnnotations;

public class CmpClientOptions
{
    /// <summary>
    /// Client credential flow
    /// </summary>
    /// <remarks>For trusted subsystem. ClientId and ClientSecret are not set</remarks>
    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }

    /// <summary>
    /// user sso id
    /// </summary>
    /// <remarks>For trusted subsystem. ClientId and ClientSecret are not set</remarks>
    public string? UserId { get; set; }

    [Required]
    public Uri TokenUrl { get; set; } = new Uri("https://accounts.cmp.dalnonix.com/o/oauth2/v1/token");

    /// <summary>
    /// Keep the trailing slash. Relative paths such as assets/x/lineages then resolve below /v3/,
    /// whereas without the slash the v3 segment would be replaced.
    /// </summary>
    [Required]
    public Uri ApiUrl { get; set; } = new Uri("https://api.cmp.dalnonix.com/v3/");

    /// <summary>
    /// To match what Line of Business application service http request
    /// </summary>
    public bool DegradedMode { get; set; }

    /// <summary>
    /// HMAC is using epi-hmac on top of http.
    /// </summary>
    /// <remarks>
    /// e.g. epi-hmac {AppKey}:{CurrentEpochTimestampInMilliSeconds}:{Nonce}:{Base64Signature}
    /// </remarks>
    public bool UseHmacAuthentication { get; set; } = true;
}
