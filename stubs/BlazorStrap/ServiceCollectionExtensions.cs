// Stand-in for BlazorStrap: registration of the library's services (it needs none here).
using Microsoft.Extensions.DependencyInjection;

namespace BlazorStrap
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddBlazorStrap(this IServiceCollection services) => services;
    }
}
