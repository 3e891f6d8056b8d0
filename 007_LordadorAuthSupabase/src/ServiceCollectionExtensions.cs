using System;
using Microsoft.Extensions.DependencyInjection;

namespace Lordador.Auth.Supabase
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the Lordador Supabase auth suite as singletons.
        /// Apps using a different container can construct the types directly instead.
        /// </summary>
        public static IServiceCollection AddSupabaseAuth(this IServiceCollection services, SupabaseAuthOptions options)
        {
            if (services is null) throw new ArgumentNullException(nameof(services));
            if (options is null) throw new ArgumentNullException(nameof(options));

            services.AddSingleton(options);
            // Factories capture this options instance, so changing the options object after
            // registration does not reach these services.
            services.AddSingleton<ISupabaseAuthClient>(_ => new SupabaseAuthClient(options));
            services.AddSingleton<ISessionStore>(_ => new DpapiSessionStore(options.SessionFilePath));
            // Singleton lifetime means one session and one refresh gate per container, matching
            // the shared-session design.
            services.AddSingleton<ISupabaseAuthService, SupabaseAuthService>();
            return services;
        }
    }
}
