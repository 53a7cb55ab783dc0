using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace LorlaNor.Tests.Remote;

/// <summary>Resolves a remote client while the program serves a request, whose Authorization header the clients forward.</summary>
internal static class Caller
{
    public static T Resolve<T>(IServiceScope scope, string authorization = "Bearer w9-token")
    {
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext =
            new DefaultHttpContext { Request = { Headers = { Authorization = authorization } } };
        return scope.ServiceProvider.GetRequiredService<T>();
    }
}
