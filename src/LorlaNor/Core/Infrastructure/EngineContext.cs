/*
 * A service locator. EngineContext.Initialize wraps a provider in an Engine, and code then
 * resolves services through EngineContext.Current. Current stays null until Initialize runs, and
 * each later call replaces it.
 */
using Microsoft.Extensions.DependencyInjection;

namespace LorlaNor.Core.Infrastructure
{
    /// <summary>Resolves services from the application's root provider.</summary>
    public interface IEngine
    {
        object Resolve(Type type);
        T Resolve<T>();
        IEnumerable<T> ResolveAll<T>();
    }

    public class Engine : IEngine
    {
        private readonly IServiceProvider _serviceProvider;

        public Engine(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

        /// <summary>
        /// GetService returns null for an unregistered type, so Resolve&lt;T&gt; gives null for a
        /// reference type and throws on the cast for a value type.
        /// </summary>
        public object Resolve(Type type) => _serviceProvider.GetService(type);

        public T Resolve<T>() => (T)Resolve(typeof(T));

        public IEnumerable<T> ResolveAll<T>() => _serviceProvider.GetServices<T>();
    }

    /// <summary>The process-wide engine; start-up sets it on the built application's services.</summary>
    public static class EngineContext
    {
        public static IEngine Current { get; private set; }

        public static void Initialize(IServiceProvider serviceProvider) => Current = new Engine(serviceProvider);
    }
}
