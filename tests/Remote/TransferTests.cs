/*
 * Checks that DependencyInjectionContainerTransfer hands instances the running program already
 * holds to a new builder, so the built app returns the very same objects. Each pair names a type
 * together with a service type registered in the chosen collection. A pair whose first type is
 * null still carries over the program's instance, and a type the program cannot resolve is left
 * out.
 */
using LorlaNor.Core.Infrastructure;
using LorlaNor.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LorlaNor.Tests.Remote;

[Collection("App")]
public class TransferTests
{
    private readonly AppFixture _fixture;

    public TransferTests(AppFixture fixture) => _fixture = fixture;

    [Fact]
    public void Transfer_hands_the_programs_instances_to_another_builder_and_skips_unresolvable_types()
    {
        var target = WebApplication.CreateBuilder();
        // The null-returning factory does not decide the outcome: the assertion below shows the
        // program's own IAdminRedisCacheService instance is the one transferred.
        var chosen = new ServiceCollection()
            .AddSingleton<WsConnectionManager>()
            .AddSingleton<IAdminRedisCacheService>(_ => null)
            .AddSingleton<Widget>();

        _fixture.App.DependencyInjectionContainerTransfer(
            new() { (typeof(WsConnectionManager), typeof(WsConnectionManager)), (null, typeof(IAdminRedisCacheService)), (typeof(Widget), typeof(Widget)) },
            chosen, target);

        using var transferred = target.Build();
        Assert.Same(_fixture.App.Services.GetRequiredService<WsConnectionManager>(), transferred.Services.GetService<WsConnectionManager>());
        Assert.Same(_fixture.App.Services.GetRequiredService<IAdminRedisCacheService>(), transferred.Services.GetService<IAdminRedisCacheService>());
        // The program does not register Widget, so it is skipped and the built app has no Widget.
        Assert.Null(transferred.Services.GetService<Widget>());
    }
}
