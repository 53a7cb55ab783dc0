/*
 * Sets up the application's services at startup and then prepares its runtime state from the
 * database and a management service. `AddGeneralServices` registers HTTP clients, Redis and Mongo
 * clients, repositories and migration services. It also scans assemblies and the source folder for
 * settings, installers and event consumers, and records the setting and installer types in two
 * static lists. The `IApplicationBuilder` extensions read those lists later, so they must run
 * after registration. `ConfigureContainer` fills the static `LorlaNorVersion` values that
 * `ApplyPendingMigrations` checks, so it must run first. `Return` writes a JSON reply.
 */
using EntityModel.Internal;
using LinqToDB;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Serilog;
using System.Reflection;
using LorlaNor.Core;
using LorlaNor.Core.Configuration;
using LorlaNor.Core.Configuration.AppConfigs;
using LorlaNor.Core.Events;
using LorlaNor.Core.Helper;
using LorlaNor.Core.Infrastructure;
using LorlaNor.Core.Infrastructure.Mongo;
using LorlaNor.Core.Infrastructure.Licensing;
using LorlaNor.Core.Infrastructure.Migrations;
using LorlaNor.Core.Infrastructure.Models;
using LorlaNor.Core.Mapping.Orchestration;
using LorlaNor.Core.Models.Management;
using LorlaNor.Core.Models.Source;
using LorlaNor.Core.TypeFinder;
using LorlaNor.Data;
using LorlaNor.Data.Mongo;
using LorlaNor.Services.Helpers;
using LorlaNor.Services.Misc;
using LorlaNor.Services.Misc.MethodRunners;
using LorlaNor.Services.Settings;
using LorlaNor.Services.SourceOperations;

namespace LorlaNor.Services
{
    public static class GeneralServiceRegistration
    {
        /// <summary>
        /// Setting types found by `RegisterSettings` and `RegisterSourceSettings`. `LoadSettings`
        /// reads this list, so it is null until `AddGeneralServices` has run.
        /// </summary>
        private static List<Type> _systemSettings { get; set; }

        /// <summary>
        /// Installer types found in the source folder. `RegisterSourceInstallers` creates the list
        /// and `InstallSources(IApplicationBuilder)` walks it.
        /// </summary>
        private static List<Type> _sourceInstallers { get; set; }


        /// <summary>
        /// Fills each registered setting singleton once at startup. Groups named in
        /// `AppSettingGroups` are read straight from the Settings table. All others go through
        /// `ISystemSettingService.LoadSetting`.
        /// </summary>
        public static void LoadSettings(this IApplicationBuilder application)
        {
            using IServiceScope serviceScope = application.ApplicationServices.CreateScope();

            // `GetService` returns null when the service is not registered. Only the
            // non-app-setting branch uses it.
            var systemSettingService = serviceScope.ServiceProvider.GetService<ISystemSettingService>();
            var _context = serviceScope.ServiceProvider.GetRequiredService<InternalContextBase>();

            foreach (var systemSetting in _systemSettings)
            {
                // The root container resolves the same singleton instance that was registered by
                // type, so filling it here changes the instance every consumer later receives.
                var setting = EngineContext.Current.Resolve(systemSetting);

                //appSetting ise
                if (AppSettingGroups.Contains(systemSetting.Name))
                {
                    // The group key is the type's simple name, so a `MailSettings` type reads the
                    // rows whose GroupKey is "MailSettings".
                    var appSettings = _context.Settings.AsNoTracking().Where(x => x.GroupKey == systemSetting.Name).ToList();
                    ApplyAppSettingsToObject(appSettings, setting);
                    continue;
                }

                // The async load is blocked on with `Wait()`, so startup does not go on until it
                // finishes. A failure comes out as an `AggregateException`.
                Task.Run(async () => setting = await systemSettingService.LoadSetting(setting)).Wait();
            }
        }

        /// <summary>
        /// Copies setting rows onto the matching readable and writable public properties of
        /// `target`. It matches on key, ignoring case. Properties with no matching row keep their
        /// current value.
        /// </summary>
        private static void ApplyAppSettingsToObject(IReadOnlyList<Setting> settingValues, object target)
        {
            var targetType = target.GetType();
            var props = targetType.GetProperties();

            foreach (var prop in props)
            {
                // A get-only or set-only property cannot be both read and assigned, so it is
                // skipped.
                if (!prop.CanRead || !prop.CanWrite)
                    continue;

                // If several rows share a key, only the first one is used.
                var setting = settingValues.FirstOrDefault(x => string.Equals(x.Key, prop.Name, StringComparison.OrdinalIgnoreCase));
                if (setting == null)
                    continue;

                object? converted;
                // `Convert.ChangeType` cannot target `Nullable<T>` directly, so the value is
                // converted to T instead. An empty value becomes null: "" gives null for an
                // `int?`, and "5" gives 5.
                if (prop.PropertyType.IsGenericType && prop.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    converted = string.IsNullOrEmpty(setting.Value) ? null : Convert.ChangeType(setting.Value, prop.PropertyType.GetGenericArguments()[0]);
                }
                else
                {
                    // For a non-nullable property the conversion is strict. A Value of "8080" sets
                    // an int to 8080, but an empty or non-numeric string throws `FormatException`,
                    // and the whole load stops.
                    converted = Convert.ChangeType(setting.Value, prop.PropertyType);
                }

                prop.SetValue(target, converted);
            }
        }

        /// <summary>
        /// Reads the stored "General"/"ApiKey" setting. It asks the management service for this
        /// container's details and copies them into the static `LorlaNorVersion` fields that later
        /// steps read.
        /// </summary>
        public static void ConfigureContainer(this IApplicationBuilder application)
        {
            using IServiceScope serviceScope = application.ApplicationServices.CreateScope();
            var managementService = serviceScope.ServiceProvider.GetService<IManagementService>();
            var loggerFactory = serviceScope.ServiceProvider.GetService<ILoggerFactory>();
            var logger = loggerFactory?.CreateLogger("ConfigureContainer");
            var _context = serviceScope.ServiceProvider.GetRequiredService<InternalContextBase>();

            // Null kontrolü ekleyelim
            if (managementService == null)
            {
                // This check sits outside the try block, so it is thrown as is and not wrapped.
                throw new InvalidOperationException("ManagementService is not registered in the service container.");
            }

            try
            {
                // `AsNoTracking` is used because the row is only read.
                var apikey = _context.Settings
                    .AsNoTracking()
                    .FirstOrDefault(x => x.GroupKey == "General" && x.Key == "ApiKey");

                // On a fresh container no key is stored yet. Returning here leaves
                // LorlaNorVersion.ApiKey empty, and ApplyPendingMigrations checks for that and
                // skips.
                if (string.IsNullOrWhiteSpace(apikey?.Value))
                {
                    // İlk çalışma (fresh container) — key henüz set edilmemiş; meta yüklenmeden çıkılır.
                    logger?.LogWarning("General / ApiKey ayarı bulunamadı. Container meta yüklenmedi; ApiKeyBootstrapHostedService key bekleyecek ve gerekirse restart tetikleyecek.");
                    // The early return leaves every `LorlaNorVersion` field as it was. This
                    // includes `IsBase`, which `ApplyPendingMigrations` reads.
                    return;
                }

                // LorlaNorVersion.ApiKey'yi set et
                LorlaNorVersion.ApiKey = apikey.Value;

                // ApiKey kullanarak GetContainerInfo çağrımı
                var containerInfo = managementService.GetContainerInfo(LorlaNorVersion.ApiKey).GetAwaiter().GetResult();
                // A null reply is turned into an exception. The catch below then wraps it like any
                // other failure.
                if (containerInfo == null)
                {
                    throw new ApplicationException("Response from GetContainerInfo is null.");
                }

                // These fields feed later steps. `ContainerID` and `ContainerDescription` form the
                // Redis InstanceName when the cache options are built, and `IsBase` controls
                // migrations.
                LorlaNorVersion.ContainerID = containerInfo.ContainerID;
                LorlaNorVersion.Email = containerInfo.Email;
                LorlaNorVersion.ContainerDescription = containerInfo.ContainerDescription;
                LorlaNorVersion.BillIxdedorSiteUUID = containerInfo.BillIxdedorSiteUUID;
                LorlaNorVersion.ContainerImageTag = containerInfo.ContainerImageTag;
                LorlaNorVersion.IsBase = containerInfo.IsBase;
                LorlaNorVersion.Integrations = containerInfo.Integrations;
            }
            catch (Exception ex)
            {
                // Every failure is written to the console and rethrown as one
                // `ApplicationException`, with the cause kept as the inner exception. Startup does
                // not go on with partial container data.
                Console.WriteLine($"An error occurred in ConfigureContainer: {ex.Message}");
                throw new ApplicationException("Error retrieving container information.", ex);
            }
        }

        /// <summary>
        /// Runs the migration orchestrator once, blocking until it completes. It depends on
        /// `ConfigureContainer` having set `ApiKey` and `IsBase` first.
        /// </summary>
        public static void ApplyPendingMigrations(this IApplicationBuilder application)
        {
            // Containerın anlamlı meta'sı yoksa (key bekleniyor) migration uygulamayı atla.
            if (string.IsNullOrWhiteSpace(LorlaNorVersion.ApiKey)) return;
            // Base container'larda migration apply atlanır.
            if (LorlaNorVersion.IsBase) return;

            try
            {
                using IServiceScope serviceScope = application.ApplicationServices.CreateScope();
                var migrationOrchestrator = serviceScope.ServiceProvider.GetRequiredService<IMigrationApplyOrchestratorService>();
                // The orchestrator is scoped, so it is resolved inside a scope created here. The
                // scope is disposed when the method ends.
                migrationOrchestrator.RunAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"An error occurred in ApplyPendingMigrations: {ex.Message}");
                // Startup stops rather than running on a database whose migrations did not apply.
                throw;
            }
        }

        /// <summary>
        /// Writes a JSON reply with body, message and detail_message fields. The status is 200 only
        /// when `message` is the empty string; any other text, even whitespace, gives 500.
        /// </summary>
        public static async Task<HttpContext> Return(this HttpContext httpContext, string message, string body = "{}")
        {
            // With the default `body` of "{}" and an empty message, the reply is 200 with an empty
            // body object.
            httpContext.Response.StatusCode = message == "" ? 200 : 500;
            httpContext.Response.ContentType = "application/json; charset=utf-8";
            // `body` must be valid JSON text, because it is parsed here before it is sent. For a
            // message of "Timeout\r\nat Step2", `message` becomes "Timeout" and `detail_message`
            // keeps both lines.
            await httpContext.Response.WriteAsync(JsonConvert.SerializeObject(new
            {
                body = JsonConvert.DeserializeObject(body),
                message = message.Split("\r\n").FirstOrDefault(),
                detail_message = message,
            }));
            return httpContext;
        }

        /// <summary>
        /// Registers all general services in one pass. The order matters: `InstallSources` copies
        /// source folders to disk before the type finder scans `SourcePath`. `RegisterSettings`
        /// creates `_systemSettings` before `RegisterSourceSettings` adds to it.
        /// </summary>
        public static IServiceCollection AddGeneralServices(this IServiceCollection services, ApiConfig config)
        {
            services.AddHttpClient<IManagementService, ManagementService>(client =>
            {
                // `new Uri` throws when the address is null or not absolute, so
                // `ManagementAddress`, `WorkerAddress` and `IdentityAddress` must be set. The two
                // clients further down skip blank addresses.
                client.BaseAddress = new Uri(config.ManagementAddress);
            });

            services.AddHttpClient<IWorkerService, WorkerService>(client =>
            {
                client.BaseAddress = new Uri(config.WorkerAddress);
            });
            // This typed client gets no base address, so its requests need absolute URIs.
            services.AddHttpClient<IContainerService, ContainerService>();

            services.AddHttpClient<IContainerUserService, ContainerUserService>(client =>
            {
                client.BaseAddress = new Uri(config.IdentityAddress);
            });

            // api-gateway auth-safer ve license verification için
            services.AddHttpClient<IAuthSaferService, AuthSaferService>(client =>
            {
                // "api/" is appended as plain text, so the configured address needs a trailing
                // slash. A base ending in "/" gives ".../api/".
                if (!string.IsNullOrWhiteSpace(config.LegacyAuthAddress)) client.BaseAddress = new Uri(config.LegacyAuthAddress + "api/");
            });

            // A named client, fetched by the name "BaseMigrationClient" from `IHttpClientFactory`.
            services.AddHttpClient("BaseMigrationClient", client =>
            {
                if (!string.IsNullOrWhiteSpace(config.BaseAddress)) client.BaseAddress = new Uri(config.BaseAddress);
            });

            services.AddStackExchangeRedisCache(options =>
            {
                // The options callback runs when the options are first built, not at registration.
                // So the InstanceName uses the `LorlaNorVersion` values present at that moment.
                options.Configuration = $"{RedisConfig.Host}:{RedisConfig.Port},password={RedisConfig.Pass}, abortConnect=false";
                options.InstanceName = $"[{LorlaNorVersion.ContainerID}-{LorlaNorVersion.ContainerDescription}]";
                // This assigns the shared static `RedisConfig.Host`, so any later reader of it,
                // such as the admin cache factory, sees "localhost".
                RedisConfig.Host = "localhost";
                // This second assignment replaces the Configuration string set above, so it is the
                // one the cache uses.
                options.Configuration = $"{RedisConfig.Host}:{RedisConfig.Port},password={"<redis-password>"}, abortConnect=false";
            });


            // A singleton, so it can depend only on singletons, such as the default
            // `IDistributedCache` registered above.
            services.AddSingleton<IRedisCacheService, RedisCacheService>();

            // Admin Redis cache konfigürasyonu: keyed DI ile named key (`admin`) üzerinden
            // ayrı bir IDistributedCache instance'ı resolve edilir; InstanceName
            // ayrımı da kalır (LorlaNorManagement.Admin: prefix'i).
            services.AddKeyedSingleton<Microsoft.Extensions.Caching.Distributed.IDistributedCache>("admin", (_, _) =>
            {
                // The factory runs the first time the "admin" key is resolved. The host and
                // password read here are overwritten on the next lines.
                var host = RedisConfig.Host;
                var pass = RedisConfig.Pass;
                host = "localhost";
                pass = "<redis-password>";

                var redisCacheOptions = new RedisCacheOptions
                {
                    Configuration = $"{host}:{RedisConfig.Port},password={pass}, abortConnect=false",
                    InstanceName = "LorlaNorManagement.Admin:"
                };
                // This builds a second, independent `RedisCache`. Its InstanceName prefix keeps
                // its keys apart from those of the default cache.
                return new RedisCache(Options.Create(redisCacheOptions));
            });
            // IAdminRedisCacheService "admin" keyed IDistributedCache'i kullanır.
            services.AddSingleton<IAdminRedisCacheService>(serviceProvider =>
            {
                // The service is built by hand so that it receives the keyed "admin" cache rather
                // than the default `IDistributedCache`.
                var adminCache = serviceProvider.GetRequiredKeyedService<Microsoft.Extensions.Caching.Distributed.IDistributedCache>("admin");
                return new AdminRedisCacheService(adminCache);
            });

            // Runs now, during registration, so that installed or removed source folders are
            // already in place when the type finder scans them below.
            InstallSources(config);

            //overrides framework services
            services.AddScoped<CurrentUser>();

            // `EventPublisher` is scoped, which lets it resolve the scoped consumers registered at
            // the end.
            services.AddScoped<IEventPublisher, EventPublisher>();
            services.AddTransient<IGeneralService, GeneralService>();
            services.AddTransient(typeof(IOpenSourceRepository<>), typeof(OpenSourceRepository<>));
            services.AddScoped<IDynamicRepository, DynamicRepository>();

            // The client is built once, right here, from the `MongoDbConfig` values present at
            // this moment, and shared as a singleton.
            services.AddSingleton<MongoDB.Driver.IMongoClient>(new MongoDB.Driver.MongoClient($"mongodb://{MongoDbConfig.User}:{MongoDbConfig.Pass}@{MongoDbConfig.Host}:{MongoDbConfig.Port}/?authSource={MongoDbConfig.AuthSource}&authMechanism={MongoDbConfig.AuthMechanism}&serverSelectionTimeoutMS={MongoDbConfig.ServerSelectionTimeoutMS}&connectTimeoutMS={MongoDbConfig.ConnectTimeoutMS}&retryWrites={MongoDbConfig.RetryWrites}&loadBalanced={MongoDbConfig.LoadBalanced}"));
            services.AddScoped<IMongoRepository, MongoRepository>();
            services.AddScoped<INotificationService, NotificationService>();
            // Two scoped registrations of the same class, so each interface gets its own
            // `NotificationService` instance within a scope.
            services.AddScoped<ISettingNotificationService, NotificationService>();
            services.AddScoped<ILicenseService, LicenseService>();
            services.AddScoped<IMigrationOperationService, MigrationOperationService>();
            services.AddScoped<IMigrationApplyStateService, MigrationApplyStateService>();
            services.AddScoped<IMigrationPendingStateService, MigrationPendingStateService>();
            services.AddScoped<IMigrationApplySqlBuilder, MigrationApplySqlBuilder>();
            services.AddScoped<IMigrationApplyOrchestratorService, MigrationApplyOrchestratorService>();
            services.AddScoped<IMigrationPostApplyHook, ProjectMethodBindingSeedHook>();
            services.AddScoped<ISourceHelper, SourceHelper>();
            services.AddScoped<IMappingEngine, MappingEngine>();
            services.AddScoped<IMappingTreeOrchestrator, MappingTreeOrchestrator>();
            services.AddTransient<MainRunner>();
            services.AddScoped<IDataGridService, DataGridService>();
            services.AddSingleton<WsConnectionManager>();

            services.AddScoped<ISystemSettingService, SystemSettingService>();
            // sistem ayarları singleton olarak kaydediliyor
            RegisterSettings(services);

            services.AddScoped<ISourceOperation, SourceOperation>();

            // The same finder instance is registered and used for the scans below.
            var typeFinder = new SourceTypeFinder();
            services.AddSingleton<ISourceTypeFinder>(typeFinder);
            RegisterSourceSettings(typeFinder, services, config.SourcePath);
            RegisterSourceInstallers(typeFinder, services, config.SourcePath);

            //find consumers
            var consumers = typeFinder.FindClassesOfType(typeof(IConsumer<>), config.SourcePath).ToList();
            // Each closed `IConsumer<T>` that a consumer implements gets its own scoped
            // registration. A class implementing `IConsumer<A>` and `IConsumer<B>` is registered
            // twice.
            foreach (var consumer in consumers)
            {
                var interfaces = consumer.FindInterfaces((type, criteria) =>
                {
                    // The filter keeps generic interfaces whose open definition matches
                    // `IConsumer<>`. Non-generic interfaces fail the first test.
                    return type.IsGenericType && ((Type)criteria).IsAssignableFrom(type.GetGenericTypeDefinition());
                }, typeof(IConsumer<>));

                foreach (var i in interfaces)
                {
                    //feature eventlerin her biri için consumer i scope olarak register et.

                    services.AddScoped(i, consumer);
                }
            }

            // Returned so further registration calls can be chained.
            return services;
        }

        /// <summary>
        /// Adds setting types from the source folder as singletons and appends them to the list
        /// `LoadSettings` walks. It needs `_systemSettings` to already exist.
        /// </summary>
        private static void RegisterSourceSettings(SourceTypeFinder typeFinder, IServiceCollection services, string sourcePath)
        {
            var settings = typeFinder.FindClassesOfType(typeof(ISystemSetting), sourcePath).ToList();
            foreach (var systemSetting in settings)
            {
                services.AddSingleton(systemSetting);
                _systemSettings.Add(systemSetting);
            }
        }

        /// <summary>
        /// Creates the installer list afresh on each call and registers each installer as scoped.
        /// They can therefore be resolved only from a scope, which is why `InstallSources` creates
        /// one.
        /// </summary>
        private static void RegisterSourceInstallers(SourceTypeFinder typeFinder, IServiceCollection services, string sourcePath)
        {
            _sourceInstallers = new List<Type>();
            var sources = typeFinder.FindClassesOfType(typeof(ISourceInstallation), sourcePath).ToList();
            foreach (var installerType in sources)
            {
                services.AddScoped(installerType);
                _sourceInstallers.Add(installerType);
            }
        }

        /// <summary>
        /// Runs every discovered installer's `Install` in turn, blocking on each, within one shared
        /// scope.
        /// </summary>
        public static void InstallSources(this IApplicationBuilder application)
        {
            using IServiceScope serviceScope = application.ApplicationServices.CreateScope();
            foreach (var installerType in _sourceInstallers)
            {
                // `GetService` by concrete type. The `as` cast gives null if the type is not
                // resolved.
                var sourceInstaller = serviceScope.ServiceProvider.GetService(installerType);

                Task.Run(async () => await (sourceInstaller as ISourceInstallation).Install()).Wait();
            }
        }

        /// <summary>
        /// Applies pending install and uninstall flags from sources.json in `TempPath`, then writes
        /// the cleared flags back. If the file is absent, nothing happens.
        /// </summary>
        private static void InstallSources(ApiConfig config)
        {
            //sources 
            var sourceUploadedListFile = $"{config.TempPath}{Path.DirectorySeparatorChar}sources.json";
            // Without this file there is nothing pending, and the method does nothing.
            if (File.Exists(sourceUploadedListFile))
            {
                // An empty file leaves this default object, so the loop then depends on its
                // `UploadedSources` value.
                var uploadedSourceList = new Sources();
                var sourceUploadedListString = File.ReadAllText(sourceUploadedListFile);
                if (!String.IsNullOrEmpty(sourceUploadedListString))
                {
                    uploadedSourceList = JsonConvert.DeserializeObject<Sources>(sourceUploadedListString);
                }

                // Uninstalls run before installs. A source flagged for both is removed and then
                // copied back, ending up installed.
                foreach (var uploadedSource in uploadedSourceList.UploadedSources)
                {
                    foreach (var source in uploadedSource.Sources.Where(x => x.WillItUninstall))
                    {
                        //request uninstall -> delete from source path (a folder already gone is done)
                        var uninstallPath = $"{config.SourcePath}{Path.DirectorySeparatorChar}{source.Name}";
                        // The folder is removed with its contents. The flags are still cleared
                        // when it is already gone.
                        if (Directory.Exists(uninstallPath)) Directory.Delete(uninstallPath, true);
                        source.WillItUninstall = false;
                        source.IsInstalled = false;
                    }
                    foreach (var source in uploadedSource.Sources.Where(x => x.WillItInstall))
                    {
                        //request update -> update delete 
                        var srcpath = $"{config.TempPath}{Path.DirectorySeparatorChar}{uploadedSource.VerName}{Path.DirectorySeparatorChar}{source.Name}";
                        var trgpath = $"{config.SourcePath}{Path.DirectorySeparatorChar}{source.Name}";
                        // Copies from TempPath/VerName/Name to SourcePath/Name. For a source "Erp"
                        // in version "v2", that is Temp/v2/Erp to Sources/Erp.
                        FileHelper.CopyDirectory(srcpath, trgpath, true);
                        source.WillItInstall = false;
                        source.IsInstalled = true;
                    }
                }

                // Saving the cleared flags keeps the same work from being repeated on the next
                // start.
                File.WriteAllText(sourceUploadedListFile, JsonConvert.SerializeObject(uploadedSourceList, Formatting.Indented));
            }
        }

        /// <summary>
        /// Scans every loaded assembly for types that implement `ISystemSetting` and registers each
        /// one as a singleton by its own type.
        /// </summary>
        private static void RegisterSettings(IServiceCollection services)
        {
            // find settings
            _systemSettings = new List<Type>();
            // Only assemblies already loaded at this point are scanned. The source folder is
            // handled separately by `RegisterSourceSettings`.
            AppDomain.CurrentDomain.GetAssemblies().ToList().ForEach(x =>
            {
                var settingTypes = x.GetTypes()
                    .Where(c => c.GetInterfaces().Any(a => a == typeof(ISystemSetting))).ToList();
                _systemSettings.AddRange(settingTypes);
            });

            foreach (var t in _systemSettings)
            {
                services.AddSingleton(t);
            }
        }

        /// <summary>
        /// Copies already-resolved instances from this application's root provider into another
        /// builder's services. Each matching registration is re-registered as a factory that
        /// returns that same instance.
        /// </summary>
        public static void DependencyInjectionContainerTransfer(this IApplicationBuilder sourceContainer,
            List<(Type, Type)> listOfTypeToBeTransported,
            IServiceCollection sourceServices,
            WebApplicationBuilder targetContainer)
        {
            foreach (var item in listOfTypeToBeTransported)
            {
                // A tuple with a null first item names only a service type. For (null, Foo), the
                // service is Foo and only registrations without an ImplementationType match, such
                // as instance or factory ones.
                var serviceType = item.Item1 is null ? item.Item2 : item.Item1;
                var implementationType = item.Item1 is null ? null : item.Item2;
                // Resolved from the root provider, so a scoped service comes from the root, not
                // from any request scope.
                var resolvedService = sourceContainer.ApplicationServices.GetService(serviceType);
                // Types the source container cannot resolve are skipped.
                if (resolvedService == null)
                    continue;
                // Only registrations matching both the service type and the implementation type
                // are copied, each keeping its original lifetime.
                var serviceDescriptors = sourceServices.Where(q => q.ServiceType == serviceType && q.ImplementationType == implementationType).ToList();
                if (serviceDescriptors == null)
                    continue;

                foreach (var p in serviceDescriptors)
                {
                    switch (p.Lifetime)
                    {
                        case ServiceLifetime.Singleton:
                            // Every lifetime returns the one captured instance, so Scoped and
                            // Transient in the target behave like a singleton in practice.
                            targetContainer.Services.AddSingleton(serviceType, _ => resolvedService);
                            break;
                        case ServiceLifetime.Scoped:
                            targetContainer.Services.AddScoped(serviceType, _ => resolvedService);
                            break;
                        case ServiceLifetime.Transient:
                            targetContainer.Services.AddTransient(serviceType, _ => resolvedService);
                            break;
                        default:
                            // `ServiceLifetime` has only these three values, so this branch is
                            // reached only for an out-of-range cast value.
                            throw new InvalidOperationException("Unknown lifetime for " + serviceType.Name);
                    }
                }
            }
        }
    }
}
