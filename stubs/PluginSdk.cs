// Stand-in for the flow platform's plug-in SDK (BRAVANIA.Plugin.SDK): the registration attributes
// the host reads and the singleton alias that HmiModule uses.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace BRAVANIA.Plugin.SDK
{
    /// <summary>Marks a module the host loads on its own.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AutoRegisterAttribute : Attribute
    {
    }
}

namespace BRAVANIA.Plugin.SDK.Registration
{
    /// <summary>Marks a type the host creates anew for each use.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransientAttribute : Attribute
    {
    }

    public static class ServiceCollectionAliasExtensions
    {
        /// <summary>Resolves TAlias to the TImpl singleton instead of creating a second instance.</summary>
        public static IServiceCollection AddSingletonAlias<TAlias, TImpl>(this IServiceCollection services)
            where TAlias : class
            where TImpl : class, TAlias
        {
            return services.AddSingleton<TAlias>(provider => provider.GetRequiredService<TImpl>());
        }
    }
}
