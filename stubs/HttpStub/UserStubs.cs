// HttpStub sign-in parts: a stand-in for the other servers of the system (management, worker, identity,
// legacy auth, another container's API, the migration server), used by the scripts and tests because those
// servers can't be had here; the management part refuses everything so the program's activation stays in force.
//
// Identity server (client src/ContainerUserService.cs, routes api/v1/ContainerUser...) and legacy auth
// (client src/AuthSaferService.cs, base address <address>api/, user shape src/AuthSafer.cs AuthSaferUser).
// Users are JSON objects kept in memory; incoming property names of any casing are stored PascalCase,
// "Password" is kept but never returned. Headers are checked for presence only (401 when absent).
using System.Text.Json.Nodes;

namespace HttpStub;

static class UserStubs
{
    sealed class UserStore
    {
        readonly List<JsonObject> _users = new();
        public readonly object Gate = new();

        public List<JsonObject> All => _users;
        public JsonObject ById(string id) => _users.FirstOrDefault(u => Eq(u["Id"], id));
        public JsonObject ByNameOrEmail(string name) => _users.FirstOrDefault(u => Eq(u["UserName"], name) || Eq(u["Email"], name));
        public bool Remove(JsonObject u) => _users.Remove(u);

        /// <summary>Adds a user (given Id kept, else a new GUID); null when the Id or e-mail is taken.</summary>
        public JsonObject Add(JsonObject body, JsonObject defaults)
        {
            var id = Stub.Text(body["Id"]);
            var user = NewObject();
            user["Id"] = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString() : id;
            Merge(user, defaults);
            Merge(user, body);
            if (user["UserName"] == null && user["Email"] != null) user["UserName"] = user["Email"].DeepClone();
            var email = Stub.Text(user["Email"]);
            if (ById(Stub.Text(user["Id"])) != null || (email != null && _users.Any(u => Eq(u["Email"], email)))) return null;
            _users.Add(user);
            return user;
        }
    }

    static readonly UserStore Identity = new(), Legacy = new();

    static bool Eq(JsonNode node, string s) => s != null && string.Equals(Stub.Text(node), s, StringComparison.OrdinalIgnoreCase);
    static JsonObject NewObject() => new(new JsonNodeOptions { PropertyNameCaseInsensitive = true });

    static string Pascal(string key) => key.Length == 0 ? key : char.ToUpperInvariant(key[0]) + key[1..];

    /// <summary>A deep copy whose object property names (at any depth) are PascalCase.</summary>
    static JsonNode PascalCopy(JsonNode node) => node switch
    {
        JsonObject o => Fill(NewObject(), o),
        JsonArray a => new JsonArray(a.Select(PascalCopy).ToArray()),
        _ => node?.DeepClone(),
    };

    static JsonObject Fill(JsonObject target, JsonObject source)
    {
        foreach (var (key, value) in source) target[Pascal(key)] = PascalCopy(value);
        return target;
    }

    /// <summary>Sets each property of patch on target (names PascalCase); Id is never changed.</summary>
    static void Merge(JsonObject target, JsonObject patch)
    {
        foreach (var (key, value) in patch.ToList())
        {
            if (key.Equals("Id", StringComparison.OrdinalIgnoreCase) && target["Id"] != null) continue;
            target[Pascal(key)] = PascalCopy(value);
        }
    }

    static JsonObject Out(JsonObject user)
    {
        var copy = (JsonObject)user.DeepClone();
        copy.Remove("Password");
        return copy;
    }

    static IResult Ok(JsonObject user) => Results.Json(Out(user));
    static IResult List(IEnumerable<JsonObject> users) => Results.Json(new JsonArray(users.Select(u => (JsonNode)Out(u)).ToArray()));
    static IResult NoUser(string id) => Stub.Error(404, $"User '{id}' not found.");

    static bool HasBearer(HttpRequest r)
    {
        var auth = r.Headers.Authorization.ToString().Trim();
        if (auth.StartsWith("Bearer", StringComparison.OrdinalIgnoreCase)) auth = auth[6..].Trim();
        return auth.Length > 0;
    }

    static RouteGroupBuilder RequireHeaders(RouteGroupBuilder g, bool apiKey) => g.AddEndpointFilter(async (ctx, next) =>
    {
        var r = ctx.HttpContext.Request;
        if (!HasBearer(r)) return Stub.Error(401, "Missing Authorization bearer token.");
        if (apiKey && string.IsNullOrWhiteSpace(r.Headers["X-Api-Key-X"])) return Stub.Error(401, "Missing X-Api-Key-X header.");
        return await next(ctx);
    });

    /// <summary>Runs an action on one user under the store lock; 404 when the id is unknown.</summary>
    static IResult With(UserStore s, string id, Action<JsonObject> act)
    {
        lock (s.Gate)
        {
            var u = s.ById(id);
            if (u == null) return NoUser(id);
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
            return user == null ? Stub.Error(409, "A user with this Id or Email already exists.") : Results.Json(Out(user), statusCode: 201);
        }
    }

    static async Task<IResult> Update(UserStore s, string id, HttpRequest req)
    {
        var (node, err) = await Stub.ReadJson(req);
        if (err != null) return err;
        lock (s.Gate)
        {
            var u = s.ById(id);
            if (u == null) return NoUser(id);
            if (node is JsonObject body) Merge(u, body);
            else if (node is JsonArray ops && !ApplyJsonPatch(u, ops)) return Stub.Error(400, "Unsupported JSON Patch operation.");
            else if (node is not JsonArray) return Stub.Error(400, "Body must be a JSON object (or a JSON Patch array).");
            return Ok(u);
        }
    }

    /// <summary>RFC 6902 add/replace/remove on top-level paths ("/PhoneNumber"); enough for PATCH User/{id}.</summary>
    static bool ApplyJsonPatch(JsonObject u, JsonArray ops)
    {
        foreach (var op in ops.OfType<JsonObject>())
        {
            var path = Stub.Text(op["path"])?.TrimStart('/');
            if (string.IsNullOrEmpty(path) || path.Contains('/') || path.Equals("Id", StringComparison.OrdinalIgnoreCase)) return false;
            switch (Stub.Text(op["op"])?.ToLowerInvariant())
            {
                case "add" or "replace": Merge(u, new JsonObject { [path] = op["value"]?.DeepClone() }); break;
                case "remove": u.Remove(path); break;
                default: return false;
            }
        }
        return true;
    }

    static IResult Delete(UserStore s, string id)
    {
        lock (s.Gate)
        {
            var u = s.ById(id);
            if (u == null) return NoUser(id);
            s.Remove(u);
            return Ok(u);
        }
    }

    static JsonArray ArrayOf(JsonObject u, string key) => u[key] as JsonArray ?? (JsonArray)(u[key] = new JsonArray());

    // ---- 5103 identity server: api/v1/ContainerUser (needs Authorization and X-Api-Key-X) ----
    public static void MapIdentity(RouteGroupBuilder g)
    {
        RequireHeaders(g, apiKey: true);
        var defaults = new JsonObject
        {
            ["TwoFactorEnabled"] = false, ["AccessFailedCount"] = 0, ["LockoutEnd"] = null, ["IsLockedOut"] = false,
            ["HasEnvironmentAccess"] = false,
        };
        // GET ?email=x answers an array (the client takes its first element), GET alone lists everyone.
        g.MapGet("", (string email) =>
        {
            lock (Identity.Gate) return List(Identity.All.Where(u => email == null || Eq(u["Email"], email)).ToList());
        });
        g.MapGet("/{id}", (string id) => With(Identity, id, _ => { }));
        g.MapPost("", (HttpRequest req) => Create(Identity, req, defaults));
        g.MapPut("/{id}", (string id, HttpRequest req) => Update(Identity, id, req));
        g.MapDelete("/{id}", (string id) => Delete(Identity, id));
        // The environment is the caller's own (no name is sent), so access is one flag per user.
        g.MapPost("/{id}/Access", (string id) => With(Identity, id, u => u["HasEnvironmentAccess"] = true));
        g.MapDelete("/{id}/Access", (string id) => With(Identity, id, u => u["HasEnvironmentAccess"] = false));
        g.MapPost("/{id}/Unlock", (string id) => With(Identity, id, u =>
        {
            u["LockoutEnd"] = null; u["AccessFailedCount"] = 0; u["IsLockedOut"] = false;
        }));
        g.MapPost("/{id}/DisableTwoFactor", (string id) => With(Identity, id, u => u["TwoFactorEnabled"] = false));
    }

    // ---- 5104 legacy auth: /api/User..., /api/UserEnvironment/... (needs a bearer token) ----
    public static void MapLegacyAuth(RouteGroupBuilder g)
    {
        RequireHeaders(g, apiKey: false);
        var defaults = new JsonObject // AuthSaferUser's fields
        {
            ["EmailConfirmed"] = false, ["PhoneNumber"] = null, ["PhoneNumberConfirmed"] = false, ["TwoFactorEnabled"] = false,
            ["GoogleTwoFactorAuthentication"] = false, ["EmailTwoFactorAuthentication"] = false, ["SmsTwoFactorAuthentication"] = false,
            ["AccessFailedCount"] = 0, ["LockoutEnabled"] = false, ["LockoutEnd"] = null, ["LockedUntilDate"] = null,
            ["UserEnvironment"] = new JsonArray(), ["CompanyCode"] = 0, ["IsLockedOut"] = false,
            ["UserRoles"] = new JsonArray(), ["UserClaims"] = new JsonArray(),
        };
        g.MapGet("/User/UserEnvironment", (string environmentName) =>
        {
            lock (Legacy.Gate)
                return List(Legacy.All.Where(u => environmentName == null
                    || ArrayOf(u, "UserEnvironment").OfType<JsonObject>().Any(e => Eq(e["Name"], environmentName))).ToList());
        });
        g.MapGet("/User/UserName", (string userName) =>
        {
            lock (Legacy.Gate) { var u = Legacy.ByNameOrEmail(userName); return u == null ? NoUser(userName) : Ok(u); }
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
            if (node is not JsonObject) return Stub.Error(400, "Body must be a JSON object.");
            var id = Stub.Text(node["UserId"]);
            var role = Stub.Text(node["RoleName"]);
            if (string.IsNullOrWhiteSpace(role)) return Stub.Error(400, "RoleName is required.");
            return With(Legacy, id, u =>
            {
                var roles = ArrayOf(u, "UserRoles");
                if (!roles.OfType<JsonObject>().Any(r => Eq(r["Name"], role)))
                    roles.Add(new JsonObject { ["Id"] = Guid.NewGuid().ToString(), ["Name"] = role });
            });
        });
        g.MapPost("/User/AddUserEnvironment", (string userId, string userEnvironment) =>
        {
            if (string.IsNullOrWhiteSpace(userEnvironment)) return Stub.Error(400, "UserEnvironment is required.");
            return With(Legacy, userId, u =>
            {
                var envs = ArrayOf(u, "UserEnvironment");
                if (!envs.OfType<JsonObject>().Any(e => Eq(e["Name"], userEnvironment))) envs.Add(new JsonObject { ["Name"] = userEnvironment });
            });
        });
        // Revoke: POST UserEnvironment/{userId}?UserEnvironment=name
        g.MapPost("/UserEnvironment/{userId}", (string userId, string userEnvironment) => With(Legacy, userId, u =>
        {
            var envs = ArrayOf(u, "UserEnvironment");
            foreach (var e in envs.OfType<JsonObject>().Where(e => Eq(e["Name"], userEnvironment)).ToList()) envs.Remove(e);
        }));
    }
}
