using Microsoft.Extensions.DependencyInjection;

namespace WinMemoryCleaner.DependencyInjection
{
    /// <summary>
    /// The application's service container, filled once at start-up.
    /// </summary>
    public static class Container
    {
        private static IServiceProvider? _provider;

        public static void Build(Action<IServiceCollection> register)
        {
            var services = new ServiceCollection();
            register(services);
            // A second call replaces the provider. Until the first call, Resolve returns null for
            // every type.
            _provider = services.BuildServiceProvider();
        }

        /// <summary>Returns the registered service, or null when it is not registered.</summary>
        public static T? Resolve<T>() where T : class
        {
            return _provider?.GetService<T>();
        }
    }
}
