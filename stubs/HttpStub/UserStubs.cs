// HttpStub sign-in parts: a stand-in for the other servers of the system (management, worker, identity,
// legacy auth, another container's API, the migration server), used by the scripts and tests because those
// servers can't be had here; the management part refuses everything so the program's activation stays in force.
//
// Identity server (client src/ContainerUserService.cs, routes api/v1/ContainerUser...) and legacy auth
// (client src/AuthSaferService.cs, base address <address>api/, user shape src/AuthSafer.cs AuthSaferUser).
// Users are JSON objects kept in memory; incoming property names of any casing are stored PascalCase,
// "Password" is kept but never returned, IsLockedOut is read from LockoutEnd (locked while it is ahead).
// Only the bearer token is checked, for presence (401 when absent): the identity client sends X-Api-Key-X
// only once the program holds an activation key, which it never does here.
using System.Text.Json.Nodes;

namespace HttpStub;

static class UserStubs
{
    sealed class UserStore
    {
        public readonly List<JsonObject> All = new();
        public readonly object Gate = new();

        public JsonObject ById(string id) => All.FirstOrDefault(u => Eq(u["Id"], id));
        public JsonObject ByNameOrEmail(string name) => All.FirstOrDefault(u => Eq(u["UserName"], name) || Eq(u["Email"], name));

        /// <summary>Adds a user (given Id kept, else a new GUID); null when the Id or e-mail is taken.</summary>
        public JsonObject Add(JsonObject body, JsonObject defaults)
        {
            var id = Stub.Text(body["Id"]);
            var user = new JsonObject(new JsonNodeOptions { PropertyNameCaseInsensitive = true }) { ["Id"] = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString() : id };
            Merge(Merge(user, defaults), body);
            user["UserName"] ??= user["Email"]?.DeepClone();
            var email = Stub.Text(user["Email"]);
            if (All.Any(u => Eq(u["Id"], Stub.Text(user["Id"])) || (email != null && Eq(u["Email"], email)))) return null;
            All.Add(user);
            return user;
        }
    }

    static readonly UserStore Identity = new(), Legacy = new();

    static bool Eq(JsonNode node, string s) => s != null && string.Equals(Stub.Text(node), s, StringComparison.OrdinalIgnoreCase);

    /// <summary>A deep copy whose object property names (at any depth) are PascalCase.</summary>
    static JsonNode PascalCopy(JsonNode node) => node switch
    {
        JsonObject o => Merge(new JsonObject(new JsonNodeOptions { PropertyNameCaseInsensitive = true }), o, skipId: false),
        JsonArray a => new JsonArray(a.Select(PascalCopy).ToArray()),
        _ => node?.DeepClone(),
    };

    /// <summary>Sets each property of patch on target with a PascalCase name; a user's Id is never changed.</summary>
    static JsonObject Merge(JsonObject target, JsonObject patch, bool skipId = true)
    {
        foreach (var (key, value) in patch)
            if (!skipId || !key.Equals("Id", StringComparison.OrdinalIgnoreCase))
                target[key.Length == 0 ? key : char.ToUpperInvariant(key[0]) + key[1..]] = PascalCopy(value);
        return target;
    }

    static JsonObject Out(JsonObject user)
    {
        var copy = (JsonObject)user.DeepClone();
        copy.Remove("Password");
        copy["IsLockedOut"] = DateTimeOffset.TryParse(Stub.Text(user["LockoutEnd"]), out var end) && end > DateTimeOffset.UtcNow;
        return copy;
    }

    static IResult Ok(JsonObject user, int status = 200) => Results.Json(Out(user), statusCode: status);

    static IResult List(UserStore s, Func<JsonObject, bool> where)
    {
        lock (s.Gate) return Results.Json(new JsonArray(s.All.Where(where).Select(u => (JsonNode)Out(u)).ToArray()));
    }

    /// <summary>Runs an action on one user under the store lock; 404 when the id is unknown.</summary>
    static IResult With(UserStore s, string id, Action<JsonObject> act)
    {
        lock (s.Gate)
        {
            var u = s.ById(id);
            if (u == null) return Stub.Error(404, $"User '{id}' not found.");
            act(u);
            return Ok(u);
        }
    }

    static async Task<IResult> Create(UserStore s, HttpRequest req, JsonObject defaults)
    {
        var (node, err) = await Stub.ReadJson(req);
        if (err != null) return err;
        if (node is not JsonObject body) return Stub.Error(400, "Body must be a JSON object.");
        lock (s.Gate)
        {
            var user = s.Add(body, defaults);
            return user == null ? Stub.Error(409, "A user with this Id or Email already exists.") : Ok(user, 201);
        }
    }

    static async Task<IResult> Update(UserStore s, string id, HttpRequest req)
    {
        var (node, err) = await Stub.ReadJson(req);
        if (err != null) return err;
        if (node is not JsonObject body) return Stub.Error(400, "Body must be a JSON object.");
        return With(s, id, u => Merge(u, body));
    }

    static IResult Delete(UserStore s, string id)
    {
        lock (s.Gate)
        {
            var u = s.ById(id);
            if (u == null || !s.All.Remove(u)) return Stub.Error(404, $"User '{id}' not found.");
            return Ok(u);
        }
    }

    static JsonArray ArrayOf(JsonObject u, string key) => u[key] as JsonArray ?? (JsonArray)(u[key] = new JsonArray());

    static RouteGroupBuilder RequireBearer(RouteGroupBuilder g) => g.AddEndpointFilter(async (ctx, next) =>
    {
        var auth = ctx.HttpContext.Request.Headers.Authorization.ToString().Trim();
        if (auth.StartsWith("Bearer", StringComparison.OrdinalIgnoreCase)) auth = auth[6..].Trim();
        return auth.Length == 0 ? Stub.Error(401, "Missing Authorization bearer token.") : await next(ctx);
    });

    // ---- 5103 identity server: api/v1/ContainerUser ----
    public static void MapIdentity(RouteGroupBuilder g)
    {
        RequireBearer(g);
        var defaults = new JsonObject { ["TwoFactorEnabled"] = false, ["AccessFailedCount"] = 0, ["LockoutEnd"] = null, ["HasEnvironmentAccess"] = false };
        // GET ?email=x answers an array (the client takes its first element), GET alone lists everyone.
        g.MapGet("", (string email) => List(Identity, u => email == null || Eq(u["Email"], email)));
        g.MapGet("/{id}", (string id) => With(Identity, id, _ => { }));
        g.MapPost("", (HttpRequest req) => Create(Identity, req, defaults));
        g.MapPut("/{id}", (string id, HttpRequest req) => Update(Identity, id, req));
        g.MapDelete("/{id}", (string id) => Delete(Identity, id));
        // The environment is the caller's own (no name is sent), so access is one flag per user.
        g.MapPost("/{id}/Access", (string id) => With(Identity, id, u => u["HasEnvironmentAccess"] = true));
        g.MapDelete("/{id}/Access", (string id) => With(Identity, id, u => u["HasEnvironmentAccess"] = false));
        g.MapPost("/{id}/Unlock", (string id) => With(Identity, id, u => { u["LockoutEnd"] = null; u["AccessFailedCount"] = 0; }));
        g.MapPost("/{id}/DisableTwoFactor", (string id) => With(Identity, id, u => u["TwoFactorEnabled"] = false));
    }

    // ---- 5104 legacy auth: /api/User..., /api/UserEnvironment/... ----
    public static void MapLegacyAuth(RouteGroupBuilder g)
    {
        RequireBearer(g);
        var defaults = new JsonObject // AuthSaferUser's state fields
        {
            ["EmailConfirmed"] = false, ["TwoFactorEnabled"] = false, ["AccessFailedCount"] = 0, ["LockoutEnabled"] = false,
            ["LockoutEnd"] = null, ["UserEnvironment"] = new JsonArray(), ["UserRoles"] = new JsonArray(), ["UserClaims"] = new JsonArray(),
        };
        g.MapGet("/User/UserEnvironment", (string environmentName) => List(Legacy, u => environmentName == null
            || ArrayOf(u, "UserEnvironment").OfType<JsonObject>().Any(e => Eq(e["Name"], environmentName))));
        g.MapGet("/User/UserName", (string userName) =>
        {
            lock (Legacy.Gate) { var u = Legacy.ByNameOrEmail(userName); return u == null ? Stub.Error(404, $"User '{userName}' not found.") : Ok(u); }
        });
        g.MapGet("/User/{id}", (string id) => With(Legacy, id, _ => { }));
        g.MapPost("/User", (HttpRequest req) => Create(Legacy, req, defaults));
        g.MapPut("/User/{id}", (string id, HttpRequest req) => Update(Legacy, id, req));
        g.MapPatch("/User/{id}", (string id, HttpRequest req) => Update(Legacy, id, req));
        g.MapDelete("/User/{id}", (string id) => Delete(Legacy, id));
        g.MapPost("/User/AssignRole", async (HttpRequest req) =>
        {
            var (node, err) = await Stub.ReadJson(req);
            if (err != null) return err;
            var role = node is JsonObject ? Stub.Text(node["RoleName"]) : null;
            if (string.IsNullOrWhiteSpace(role)) return Stub.Error(400, "Body must be a JSON object with a RoleName.");
            return With(Legacy, Stub.Text(node["UserId"]), u =>
            {
                var roles = ArrayOf(u, "UserRoles");
                if (!roles.OfType<JsonObject>().Any(r => Eq(r["Name"], role)))
                    roles.Add(new JsonObject { ["Id"] = Guid.NewGuid().ToString(), ["Name"] = role });
            });
        });
        g.MapPost("/User/AddUserEnvironment", (string userId, string userEnvironment) => string.IsNullOrWhiteSpace(userEnvironment)
            ? Stub.Error(400, "UserEnvironment is required.") : With(Legacy, userId, u =>
        {
            var envs = ArrayOf(u, "UserEnvironment");
            if (!envs.OfType<JsonObject>().Any(e => Eq(e["Name"], userEnvironment))) envs.Add(new JsonObject { ["Name"] = userEnvironment });
        }));
        // Revoke: POST UserEnvironment/{userId}?UserEnvironment=name
        g.MapPost("/UserEnvironment/{userId}", (string userId, string userEnvironment) => With(Legacy, userId, u =>
        {
            var envs = ArrayOf(u, "UserEnvironment");
            foreach (var e in envs.OfType<JsonObject>().Where(e => Eq(e["Name"], userEnvironment)).ToList()) envs.Remove(e);
        }));
    }
}
