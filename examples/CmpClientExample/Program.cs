/*
 * A caller of the library: registers the client from configuration, starts the host so that the
 * options are validated, runs one command from the arguments through the client interfaces and
 * prints the JSON answer. Configuration keys given as --Key=value are left out of the command.
 */
using System.Text.Json;
using EPiServer.Cms.DamIntegration.CmpClient;
using EPiServer.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddDalnonixCmpClient();
using var host = builder.Build();
await host.StartAsync();

string[] command = args.Where(arg => !arg.StartsWith("--")).ToArray();
object Body(int index) => command.Length > index ? JsonSerializer.Deserialize<JsonElement>(command[index]) : null!;
var client = host.Services.GetRequiredService<ICmpClient>();
var lineageClient = host.Services.GetRequiredService<ICmpLineageClient>();
var assetClient = host.Services.GetRequiredService<ICmpAssetClient>();

try
{
    JsonElement answer = command.FirstOrDefault() switch
    {
        "track" => await lineageClient.Track<JsonElement>(command[1], Body(2)),
        "untrack" => await lineageClient.UnTrack<JsonElement>(command[1], command[2], null!),
        "list" => await lineageClient.List<JsonElement>(Body(1)),
        "asset" when command.Length > 2 => await assetClient.GetAssetMetadataById<JsonElement>(Guid.Parse(command[1]), Body(2)),
        "asset" => await assetClient.GetAssetMetadataById<JsonElement>(Guid.Parse(command[1])),
        "post" => await client.PostAsync<JsonElement>(command[1], Body(2)),
        "send" => await client.SendAsync<JsonElement>(command[2], new HttpMethod(command[1]), Body(3)),
        _ => throw new ArgumentException("commands: track <assetId> <json> | untrack <assetId> <trackingId> | list [json] | asset <guid> [json] | post <relativeUri> <json> | send <METHOD> <relativeUri> [json]"),
    };
    Console.WriteLine(answer);
    return 0;
}
catch (Exception exception)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}
