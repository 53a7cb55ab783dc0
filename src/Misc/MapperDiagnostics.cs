/*
 * Writes a console report of the mappers that a service provider can resolve, and offers helpers
 * that check or run a single mapper. ListRegisteredMappers calls GetRegisteredMappers once for
 * each of three open generic mapper interfaces. That helper finds the closed forms of the
 * interface that loaded concrete classes implement, then resolves every registration for each
 * form. IsMapperRegistered and TestMapper resolve one closed interface directly and turn
 * resolution or mapping failures into false or a console message. ShowMapperDiagnostics runs the
 * report inside a new scope, which is disposed afterwards along with any disposable mappers it
 * created.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace LorlaNor.Services.Misc
{
    /// <summary>
    /// Mapper kayıt durumunu kontrol etmek ve debug için kullanılacak yardımcı sınıf
    /// Startup.cs'e geçici olarak eklenebilir veya test amacıyla kullanılabilir
    /// </summary>
    public static class MapperDiagnostics
    {
        /// <summary>
        /// Tüm kayıtlı mapper'ları listeler (Interface -> Implementation)
        /// </summary>
        public static void ListRegisteredMappers(IServiceProvider serviceProvider)
        {
            Console.WriteLine("\n" + new string('=', 80));
            Console.WriteLine("🔍 MAPPER DİAGNOSTİK RAPORU");
            Console.WriteLine(new string('=', 80));

            // Only closed forms implemented by some concrete class in a loaded assembly are asked
            // for, so a registration for any other closed form is not listed.
            var sourceToMongoMappers = GetRegisteredMappers(serviceProvider, typeof(LorlaNor.Core.Infrastructure.Mongo.Abstractions.ISourceToMongoMapper<,>));
            var mongoToTargetMappers = GetRegisteredMappers(serviceProvider, typeof(LorlaNor.Core.Infrastructure.Mongo.Abstractions.IMongoToTargetMapper<,>));
            var partialSourceMappers = GetRegisteredMappers(serviceProvider, typeof(LorlaNor.Core.Infrastructure.Mongo.Abstractions.IPartialSourceToMongoMapper<,>));

            Console.WriteLine("\n📊 ISourceToMongoMapper Kayıtları:");
            Console.WriteLine(new string('-', 80));
            if (sourceToMongoMappers.Any())
            {
                foreach (var mapper in sourceToMongoMappers)
                {
                    Console.WriteLine($"  ✅ {mapper.InterfaceType} → {mapper.ImplementationType}");
                }
                Console.WriteLine($"\n  Toplam: {sourceToMongoMappers.Count} mapper");
            }
            else
            {
                Console.WriteLine("  ⚠️  Kayıtlı mapper bulunamadı!");
            }

            Console.WriteLine("\n📊 IMongoToTargetMapper Kayıtları:");
            Console.WriteLine(new string('-', 80));
            if (mongoToTargetMappers.Any())
            {
                foreach (var mapper in mongoToTargetMappers)
                {
                    Console.WriteLine($"  ✅ {mapper.InterfaceType} → {mapper.ImplementationType}");
                }
                Console.WriteLine($"\n  Toplam: {mongoToTargetMappers.Count} mapper");
            }
            else
            {
                Console.WriteLine("  ⚠️  Kayıtlı mapper bulunamadı!");
            }

            Console.WriteLine("\n📊 IPartialSourceToMongoMapper Kayıtları:");
            Console.WriteLine(new string('-', 80));
            if (partialSourceMappers.Any())
            {
                foreach (var mapper in partialSourceMappers)
                {
                    Console.WriteLine($"  ✅ {mapper.InterfaceType} → {mapper.ImplementationType}");
                }
                Console.WriteLine($"\n  Toplam: {partialSourceMappers.Count} mapper");
            }
            else
            {
                // An empty partial mapper list only prints an informational line, while the two
                // other kinds print a warning.
                Console.WriteLine("  ℹ️  Kayıtlı mapper yok (normal, opsiyonel)");
            }

            // Counts resolved instances rather than classes, so a class registered for two
            // interfaces counts twice; for example, 3 + 2 + 0 gives 5.
            var totalMappers = sourceToMongoMappers.Count + mongoToTargetMappers.Count + partialSourceMappers.Count;
            Console.WriteLine("\n" + new string('=', 80));
            Console.WriteLine($"🎉 TOPLAM {totalMappers} MAPPER KAYITLI");
            Console.WriteLine(new string('=', 80) + "\n");
        }

        /// <summary>
        /// Belirli bir mapper tipinin kayıtlı olup olmadığını kontrol eder
        /// </summary>
        public static bool IsMapperRegistered<TInterface, TImplementation>(IServiceProvider serviceProvider) 
            where TInterface : class
            where TImplementation : class, TInterface
        {
            // Any exception thrown while resolving, such as a failing constructor, gives false
            // instead of propagating.
            try
            {
                var service = serviceProvider.GetService<TInterface>();
                // The runtime instance is tested, so another implementation registered for
                // TInterface gives false, while a subclass of TImplementation gives true.
                return service != null && service is TImplementation;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns one entry per resolved instance, holding the closed interface name and the
        /// runtime type of that instance; it is empty when nothing resolves.
        /// </summary>
        private static System.Collections.Generic.List<MapperRegistration> GetRegisteredMappers(
            IServiceProvider serviceProvider, 
            Type genericInterfaceDefinition)
        {
            var result = new System.Collections.Generic.List<MapperRegistration>();
            // A provider does not list its registrations: the closed forms of the interface that the classes of the
            // loaded assemblies referencing it implement are asked of it, and each registration it resolves is kept.
            var closedInterfaces = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == genericInterfaceDefinition.Assembly || a.GetReferencedAssemblies().Any(r => r.Name == genericInterfaceDefinition.Assembly.GetName().Name))
                .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => t.IsClass && !t.IsAbstract)
                .SelectMany(t => t.GetInterfaces())
                .Where(i => i.IsGenericType && !i.ContainsGenericParameters && i.GetGenericTypeDefinition() == genericInterfaceDefinition)
                .Distinct();
            foreach (var interfaceType in closedInterfaces)
                foreach (var service in serviceProvider.GetServices(interfaceType))
                    result.Add(new MapperRegistration { InterfaceType = interfaceType.ToString(), ImplementationType = service.GetType().FullName });
            return result;
        }

        /// <summary>
        /// Holds names as strings for printing only.
        /// </summary>
        private class MapperRegistration
        {
            public string InterfaceType { get; set; }
            public string ImplementationType { get; set; }
        }

        /// <summary>
        /// Belirli bir mapper'ı test etmek için kullanılır
        /// </summary>
        public static void TestMapper<TSource, TMongo, TMapper>(
            IServiceProvider serviceProvider,
            TSource testSource)
            where TMapper : class, LorlaNor.Core.Infrastructure.Mongo.Abstractions.ISourceToMongoMapper<TSource, TMongo>
        {
            Console.WriteLine($"\n🧪 Testing Mapper: {typeof(TMapper).Name}");
            Console.WriteLine(new string('-', 60));

            try
            {
                // Resolution goes through the interface, so the instance may be a different
                // implementation than TMapper, whose name is only printed in the heading.
                var mapper = serviceProvider.GetService<LorlaNor.Core.Infrastructure.Mongo.Abstractions.ISourceToMongoMapper<TSource, TMongo>>();
                
                if (mapper == null)
                {
                    Console.WriteLine($"  ❌ Mapper DI'dan çözülemedi!");
                    return;
                }

                Console.WriteLine($"  ✅ Mapper çözüldü: {mapper.GetType().Name}");

                // Target parametresi olarak default(TMongo) kullanılıyor
                var result = mapper.Map(testSource, default(TMongo));

                if (result != null)
                {
                    Console.WriteLine($"  ✅ Mapping başarılı!");
                    Console.WriteLine($"  📦 Sonuç tipi: {result.GetType().Name}");
                }
                else
                {
                    Console.WriteLine($"  ⚠️  Mapping sonucu null!");
                }
            }
            catch (Exception ex)
            {
                // Only the message is printed; the exception type and stack trace are not shown.
                Console.WriteLine($"  ❌ Hata: {ex.Message}");
            }

            Console.WriteLine(new string('-', 60));
        }
    }

    /// <summary>
    /// Startup.cs veya Program.cs'in sonunda geçici debug için kullanılır
    /// </summary>
    public static class MapperDiagnosticsExtensions
    {
        /// <summary>
        /// Application build edildikten sonra mapper diagnostik'i çalıştırır
        /// </summary>
        public static void ShowMapperDiagnostics(this Microsoft.AspNetCore.Builder.IApplicationBuilder app)
        {
            // The scope lets scoped mappers be resolved outside a request, and it is disposed once
            // the report is printed.
            using (var scope = app.ApplicationServices.CreateScope())
            {
                MapperDiagnostics.ListRegisteredMappers(scope.ServiceProvider);
            }
        }
    }
}
