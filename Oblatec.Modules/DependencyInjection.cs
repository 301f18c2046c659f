/*
 * Registers the module's services with the dependency-injection container through one extension
 * method, which returns the same collection so calls can be chained. Every service is scoped
 * except PreviewFeatureRepository.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Oblatec.Core.Common.Interfaces;
using Oblatec.Core.DataAccess.OData;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Modules.Apps;
using Oblatec.Modules.DataUpload;
using Oblatec.Modules.Email;
using Oblatec.Modules.Managers;
using Oblatec.Modules.PnS;
using Oblatec.Modules.Repositories;
using Oblatec.Modules.StatusManagement;
using Oblatec.Modules.Storage;
using Oblatec.Modules.WFM;

namespace Oblatec.Modules
{
    /// <summary>
    /// Methods for adding Modules services to the DI service collection.
    /// </summary>
    public static class DependencyInjection
    {
        public static IServiceCollection AddModules(this IServiceCollection services)
        {
            // PreviewFeatureRepository is the only singleton here: one instance is shared for the
            // container's lifetime, while every service below gets a fresh instance per scope.
            services.AddSingleton<PreviewFeatureRepository>();
            services.AddScoped<ServiceUpdateSampleHierarchy>();
            // Scoped lifetime means per-instance state, such as the changes field in
            // ServiceSubmitRequest, lasts only for one scope.
            services.AddScoped<SaveEntitiesService>();
            services.AddScoped<StatusRepository>();
            services.AddScoped<ServiceMarkRequestReceived>();
            services.AddScoped<ServiceSubmitRequest>();
            services.AddScoped<EmailManager>();
            services.AddScoped<DatasetQueryRunner>();
            services.AddScoped<AppManager>();
            services.AddScoped<DashboardManager>();
            // Only these two services are registered against an interface; callers must ask for
            // IODataService and IApiKeyManager rather than the concrete classes.
            services.AddScoped<IODataService, ODataService>();
            services.AddScoped<ODataV3Service>();
            services.AddScoped<IApiKeyManager, ApiKeyManager>();
            services.AddScoped<ProjectManager>();
            services.AddScoped<DepartmentManager>();
            services.AddScoped<SequenceManager>();
            services.AddScoped<EntityHierarchy>();
            services.AddScoped<SyncManager>();
            services.AddScoped<StorageManager>();
            services.AddScoped<AzureItemManager>();
            return services;
        }
    }
}
