// HttpStub: a stand-in for the other servers of the system (management, worker, identity, legacy auth,
// another container's API, the migration server), used by the scripts and tests because those servers
// can't be had here. The management part refuses everything so the program's activation stays in force.
//
// One process listens on 127.0.0.1 on six ports, one per role. A middleware prefixes each request path
// with the role of the local port it arrived on ("/worker/State/t"), so every role's routes live in their
// own group and cannot collide. Ports: --Ports:worker=6102 or env Ports__worker=6102 (roles: management,
// worker, identity, legacyauth, container, migration), or --PortBase=6100 for 6101..6106.
using System.Net;
using System.Text.Json.Nodes;
using HttpStub;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = null; // PascalCase out, as the clients expect
    o.SerializerOptions.PropertyNameCaseInsensitive = true;
});

string[] roles = ["management", "worker", "identity", "legacyauth", "container", "migration"];
int portBase = builder.Configuration.GetValue("PortBase", 5100);
var roleByPort = new Dictionary<int, string>();
for (int i = 0; i < roles.Length; i++)
    roleByPort[builder.Configuration.GetValue($"Ports:{roles[i]}", portBase + i + 1)] = roles[i];
builder.WebHost.ConfigureKestrel(k =>
{
    foreach (var port in roleByPort.Keys) k.Listen(IPAddress.Loopback, port);
});

var app = builder.Build();
app.Use((ctx, next) =>
{
    ctx.Request.Path = "/" + roleByPort[ctx.Connection.LocalPort] + ctx.Request.Path;
    return next(ctx);
});
app.UseRouting();

// 5101 management (activation/licence server): refuses every API key and every call, on every route.
app.Map("/management/{**path}", () => Stub.Error(403, "Forbidden: API key refused by the management stand-in."));

WorkerStub.Map(app.MapGroup("/worker"));
UserStubs.MapIdentity(app.MapGroup("/identity/api/v1/ContainerUser"));
UserStubs.MapLegacyAuth(app.MapGroup("/legacyauth/api"));
ContainerApiStub.Map(app.MapGroup("/container"));
MigrationStub.Map(app.MapGroup("/migration"));

foreach (var (port, role) in roleByPort) Console.WriteLine($"HttpStub: {role} on http://127.0.0.1:{port}/");
app.Run();

namespace HttpStub
{
    static class Stub
    {
        public static IResult Error(int status, string message) => Results.Json(new { Error = message }, statusCode: status);

        /// <summary>Reads the request body as JSON; null (with an error result) when it is missing or invalid.</summary>
        public static async Task<(JsonNode Node, IResult Error)> ReadJson(HttpRequest request)
        {
            try
            {
                var node = await JsonNode.ParseAsync(request.Body, new JsonNodeOptions { PropertyNameCaseInsensitive = true });
                return node == null ? (null, Error(400, "Body must be JSON.")) : (node, null);
            }
            catch (System.Text.Json.JsonException ex) { return (null, Error(400, "Invalid JSON body: " + ex.Message)); }
        }

        /// <summary>A JSON scalar as text: strings unquoted, numbers/bools as written, null as null.</summary>
        public static string Text(JsonNode node) => node switch
        {
            null => null,
            JsonValue v when v.TryGetValue<string>(out var s) => s,
            _ => node.ToJsonString(),
        };
    }
}
