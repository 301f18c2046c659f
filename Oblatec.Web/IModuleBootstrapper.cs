/*
 * Contract for a module: RegisterServices adds its services to the dependency-injection container,
 * and Initialize receives the application configuration.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatec.Web
{
    public interface IModuleBootstrapper
    {
        void RegisterServices(IServiceCollection services);

        void Initialize(IConfiguration configuration);
    }
}
