/*
 * Runs two user clients against their remote services. The identity client sends and returns raw
 * JSON text, while the legacy auth client uses typed request and user models. Each lifecycle test
 * creates a user with a unique email, then walks through lookup, update, access, lockout and
 * deletion, checking each effect by reading the user back. The remaining tests check what each
 * client returns when the service refuses or fails.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using LorlaNor.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LorlaNor.Tests.Remote;

[Collection("App")]
public class UserClientTests
{
    private readonly AppFixture _fixture;

    public UserClientTests(AppFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task Identity_user_is_created_found_updated_given_and_denied_access_unlocked_and_deleted()
    {
        using var scope = _fixture.App.Services.CreateScope();
        var users = Caller.Resolve<IContainerUserService>(scope);
        // A unique email per run keeps name lookups from finding users of earlier runs.
        var email = $"w9-{Guid.NewGuid():N}@example.com";
        // In the $$ raw string, interpolation uses doubled braces, so the single JSON braces stay
        // literal. The far-future LockoutEnd leaves the user locked out from creation onward.
        var id = (string)JsonNode.Parse(await users.CreateUser(
            $$"""{"Email":"{{email}}","TwoFactorEnabled":true,"LockoutEnd":"2099-01-01T00:00:00Z"}"""))["Id"];

        Assert.Equal(id, (string)JsonNode.Parse(await users.GetUserWithName(email))["Id"]);
        Assert.Contains(email, await users.GetUsers());
        await users.UpdateUser(id, """{"PhoneNumber":"555"}""");
        Assert.True((bool)JsonNode.Parse(await users.AddEnvironment(id))["HasEnvironmentAccess"]);
        // The user is still locked out by the LockoutEnd set at creation.
        Assert.True((bool)JsonNode.Parse(await users.GetUserById(id))["IsLockedOut"]);
        await users.RevokeEnvironment(id);
        await users.Unlock(id);
        await users.DisableTwoFactor(id);

        // After revoking access, unlocking and disabling two-factor, all three flags read false,
        // and the phone number from the update remains.
        var user = JsonNode.Parse(await users.GetUserById(id));
        Assert.Equal(("555", false, false, false), ((string)user["PhoneNumber"], (bool)user["HasEnvironmentAccess"], (bool)user["IsLockedOut"], (bool)user["TwoFactorEnabled"]));
        await users.DeleteUser(id);
        // A name lookup for a deleted user gives null, not an error.
        Assert.Null(await users.GetUserWithName(email));
    }

    [Fact]
    public async Task Identity_client_returns_a_refusal_unparsed_and_an_empty_body_as_an_empty_object()
    {
        using var scope = _fixture.App.Services.CreateScope();

        // With a null Authorization header the service refuses, and the client returns the refusal
        // text as it is, unparsed.
        Assert.Contains("bearer token", await Caller.Resolve<IContainerUserService>(scope, null).GetUserWithName("w9@example.com"));
        // A route the service does not have gives an empty body, which the client returns as "{}".
        Assert.Equal("{}", await Caller.Resolve<IContainerUserService>(scope).GetUserById("w9/no-route"));
    }

    [Fact]
    public async Task Legacy_auth_user_is_created_found_updated_given_a_role_and_environments_unlocked_and_deleted()
    {
        using var scope = _fixture.App.Services.CreateScope();
        var auth = Caller.Resolve<IAuthSaferService>(scope);
        var email = $"w9-{Guid.NewGuid():N}@example.com";
        // The environment name is built from the email so it is unique too. GetUsers later filters
        // by this name.
        var env = new List<Userenvironment> { new() { Name = email + "-env" } };
        var id = JsonSerializer.Deserialize<AuthSaferUser>(await auth.CreateUser(
            new AuthSaferUserCreate { Email = email, Password = "w9-Pass1", CompanyCode = 7, UserEnvironment = env })).Id;

        Assert.Equal(id, JsonSerializer.Deserialize<AuthSaferUser>(await auth.GetUserWithName(email)).Id);
        Assert.Contains(email, await auth.GetUsers(env[0].Name));
        await auth.UpdateUser(id, JsonSerializer.Serialize(new AuthSaferUserUpdate
            { PhoneNumber = "555", LockoutEnabled = true, LockoutEnd = DateTime.UtcNow.AddDays(1), CompanyCode = 7, UserEnvironment = env }));
        Assert.True(JsonSerializer.Deserialize<AuthSaferUser>(await auth.GetUserById(id)).IsLockedOut);
        await auth.AssingRole(new AssignRole { UserId = id, RoleName = "Admin" });
        await auth.AddEnvironment(id, "w9-other-env");
        await auth.RevokeEnvironment(id, env[0].Name);
        // PatchUser with a null LockoutEnd clears the lockout set earlier through UpdateUser.
        await auth.PatchUser(id, """{"LockoutEnd":null}""");

        var user = JsonSerializer.Deserialize<AuthSaferUser>(await auth.GetUserById(id));
        Assert.Equal(("555", false, "Admin", "w9-other-env"), (user.PhoneNumber, user.IsLockedOut, user.UserRoles.Single().Name, user.UserEnvironment.Single().Name));
        // Revoking the original environment removes the user from that environment's listing.
        Assert.DoesNotContain(email, await auth.GetUsers(env[0].Name));
        await auth.DeleteUser(id);
        // Unlike the identity client, this client throws when looking up a deleted user.
        await Assert.ThrowsAsync<HttpRequestException>(() => auth.GetUserById(id));
    }

    [Fact]
    public async Task Legacy_auth_writes_that_fail_give_the_fallback_text()
    {
        using var scope = _fixture.App.Services.CreateScope();
        var auth = Caller.Resolve<IAuthSaferService>(scope);

        // Every write against an unknown id returns the same fallback text instead of throwing.
        // All the calls start when the array is built and are then awaited one by one.
        foreach (var call in new[] { auth.UpdateUser("w9-none", "{}"), auth.PatchUser("w9-none", "{}"), auth.DeleteUser("w9-none"),
                     auth.AssingRole(new AssignRole { UserId = "w9-none", RoleName = "Admin" }), auth.AddEnvironment("w9-none", "e"), auth.RevokeEnvironment("w9-none", "e") })
            Assert.Equal("{ \"Something went wrong\" }", await call);
    }
}
