/*
 * Finds source types through the type finder in the configured source folder and reads their
 * methods' attributes by reflection. The results are used to list source names, methods and
 * mapping models, and to build and invoke a source when asked. Every lookup starts in
 * FindSourceTypes, which first normalizes the source name into a key. FindMethods filters methods
 * by the DisplayName, Show and RequestType attributes, while FindIntegrationMethods filters by the
 * integration, lookup and callback attributes. InvokeMethod joins the pieces: GetInstanceOfType
 * builds the source, a method is picked by CLR name or display name, SetParameters matches
 * arguments by type, and an awaitable result is awaited before it is returned.
 */
using System.Dynamic;
using System.Reflection;
using LorlaNor.Abstract.Shared;
using LorlaNor.Core.Attributes;
using LorlaNor.Core.Configuration;
using LorlaNor.Core.Domain.Internal.Enums;
using LorlaNor.Core.Infrastructure;
using LorlaNor.Core.Objects;
using LorlaNor.Core.TypeFinder;

namespace LorlaNor.Services.SourceOperations;

public class SourceOperation : ISourceOperation
{
    /// <summary>
    /// Scans folders or assemblies for classes; every discovery path in this class goes through it.
    /// </summary>
    private readonly ISourceTypeFinder _sourceTypeFinder;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Supplies SourcePath, the folder scanned for source, installer and fallback types.
    /// </summary>
    private readonly ApiConfig _config;

    public SourceOperation(ISourceTypeFinder sourceTypeFinder, IServiceProvider serviceProvider, ApiConfig config)
    {
        _sourceTypeFinder = sourceTypeFinder;
        _serviceProvider = serviceProvider;
        _config = config;
    }

    #region Methods

    /// <summary>
    /// Null or empty names pass through as an empty string without normalization; other names are
    /// normalized into the form compared against SourceType.Key.
    /// </summary>
    private string ResolveSourceKey(string sourceName) =>
        string.IsNullOrEmpty(sourceName) ? "" : SourceTypeEnumExtensions.NormalizeToKey(sourceName);

    /// <summary>
    /// Asks the finder for IAbstract classes under SourcePath, passing the SourceType attribute
    /// type, the name of its Key property and the normalized key.
    /// </summary>
    private IEnumerable<Type> FindSourceTypes(string sourceName = "") => _sourceTypeFinder.FindClassesOfType(
        typeof(IAbstract), _config.SourcePath,
        typeof(SourceType), "Key", ResolveSourceKey(sourceName));

    /// <summary>
    /// Collects the public methods of each found type that carry both DisplayName and Show, then
    /// narrows them by display name and by request type when these are given. The name comparison
    /// is exact and case-sensitive.
    /// </summary>
    private List<MethodInfo> FindMethods(string sourceName = "", string methodName = "", string requestType = "")
    {
        var sourceTypes = FindSourceTypes(sourceName);
        var methods = new List<MethodInfo>();
        foreach (var item in sourceTypes)
        {
            var displayedMethods = item.GetMethods().Where(x =>
                    x.GetCustomAttribute<DisplayName>() != null && x.GetCustomAttribute<Show>() != null)
                .ToList();
            if (!string.IsNullOrEmpty(methodName))
            {
                displayedMethods = displayedMethods.Where(x =>
                    x.GetCustomAttributes(typeof(DisplayName), true).Any(q => ((DisplayName)q).Name == methodName)).ToList();
            }

            if (!string.IsNullOrEmpty(requestType))
            {
                // Enum.Parse throws ArgumentException for a string that is neither a
                // RequestTypeName member name nor a number, and the exception escapes to the
                // caller.
                var parsedRequestType = (RequestTypeName)Enum.Parse(typeof(RequestTypeName), requestType);
                displayedMethods = displayedMethods
                    .Where(x => x.GetCustomAttributes(typeof(RequestType), true).Any(q => ((RequestType)q).Name == parsedRequestType))
                    .ToList();
            }

            methods.AddRange(displayedMethods);
        }

        return methods.Distinct().ToList();
    }

    /// <summary>
    /// New: Find MethodInfos based on new attribute system
    /// Supports IntegrationMethodAttribute, LookupMethodAttribute, CallbackMethodAttribute
    /// </summary>
    private List<MethodInfo> FindIntegrationMethods(string sourceName = "", string methodName = "", string operationKind = "")
    {
        // A method qualifies if it has an IntegrationMethodAttribute, a LookupMethodAttribute or
        // at least one CallbackMethodAttribute. Callbacks are read with GetCustomAttributes, so
        // every instance on a method is checked.
        var sourceTypes = FindSourceTypes(sourceName);
        var methods = new List<MethodInfo>();
        
        foreach (var item in sourceTypes)
        {
            var integrationMethods = item.GetMethods()
                .Where(x => 
                    x.GetCustomAttribute<IntegrationMethodAttribute>() != null ||  // New attributes
                    x.GetCustomAttributes<CallbackMethodAttribute>().Any() ||       // New callbacks
                    x.GetCustomAttribute<LookupMethodAttribute>() != null      // Lookup methods
                )
                .ToList();

            // Filter by method name if specified
            if (!string.IsNullOrEmpty(methodName))
            {
                // A method matches when the name equals its integration display name, its lookup
                // display name or any callback's display name. The checks stop at the first hit.
                integrationMethods = integrationMethods
                    .Where(x => 
                    {
                        var integAttr = x.GetCustomAttribute<IntegrationMethodAttribute>();
                        if (integAttr != null && integAttr.DisplayName == methodName) return true;
                        
                        var lookupAttr = x.GetCustomAttribute<LookupMethodAttribute>();
                        if (lookupAttr != null && lookupAttr.DisplayName == methodName) return true;
                        
                        return x.GetCustomAttributes<CallbackMethodAttribute>()
                            .Any(cb => cb.DisplayName == methodName);
                    })
                    .ToList();
            }

            // Filter by operation kind if specified
            if (!string.IsNullOrEmpty(operationKind))
            {
                // Parsed as an OperationKind member name or number; any other string throws
                // ArgumentException.
                var parsedOperationKind = (OperationKind)Enum.Parse(typeof(OperationKind), operationKind);
                integrationMethods = integrationMethods.Where(x =>
                {
                    // The kind is decided by precedence. An integration attribute supplies its own
                    // OperationKind even when lookup or callback attributes are also present, a
                    // lookup method counts only as Lookup, and a callback-only method counts only
                    // as Read. For example, "Lookup" keeps a method that has only
                    // LookupMethodAttribute but drops one that also has an
                    // IntegrationMethodAttribute of kind Read.
                    var integAttr = x.GetCustomAttribute<IntegrationMethodAttribute>();
                    if (integAttr != null) return integAttr.OperationKind == parsedOperationKind;
                    
                    var lookupAttr = x.GetCustomAttribute<LookupMethodAttribute>();
                    if (lookupAttr != null) return parsedOperationKind == OperationKind.Lookup;
                    
                    return parsedOperationKind == OperationKind.Read && x.GetCustomAttributes<CallbackMethodAttribute>().Any(); 
                }).ToList();
            }
            
            methods.AddRange(integrationMethods);
        }

        return methods.Distinct().ToList();
    }

    /// <summary>
    /// Builds the argument array by parameter type, not by the order of the supplied values. A
    /// ProjectMethodInfoModel parameter gets the given model, or a new one if none is given. Every
    /// other parameter takes the first non-null supplied value assignable to its type, or null.
    /// Example: for (string a, int b, ProjectMethodInfoModel m) and supplied (5, "x"), the result
    /// is ["x", 5, model]. A second string parameter would also receive "x", because values are not
    /// consumed.
    /// </summary>
    private object[] SetParameters(MethodInfo methodInfo, ProjectMethodInfoModel projectMethodInfoModel,
        object[] parameters = null)
    {
        var methodParameters = methodInfo.GetParameters();
        var currentParameters = parameters ?? Array.Empty<object>();

        var result = new object[methodParameters.Length];
        foreach (var param in methodParameters.OrderBy(x => x.Position))
        {
            if (param.ParameterType == typeof(ProjectMethodInfoModel))
            {
                result[param.Position] = projectMethodInfoModel ?? new ProjectMethodInfoModel();
            }
            else
            {
                result[param.Position] =
                    currentParameters.FirstOrDefault(x => x != null && param.ParameterType.IsAssignableFrom(x.GetType()));
            }
        }

        return result;
    }
    #endregion

    #region TMethods Utilities

    /// <summary>
    /// Get Source Names
    /// </summary>
    /// <param name="sourceName">Source Name</param>
    /// <returns>List of Source Name -> Source Type</returns>
    public TDictionary GetSourceNames(string sourceName = "")
    {
        try
        {
            // Maps SourceType.Key to the Type for each found type, skipping types that have no
            // attribute or an empty Key.
            var result = new TDictionary();
            var types = FindSourceTypes(sourceName);
            foreach (var item in types)
            {
                var sourceTypeAttribute = (SourceType)item.GetCustomAttribute(typeof(SourceType))!;
                if (sourceTypeAttribute == null || string.IsNullOrEmpty(sourceTypeAttribute.Key))
                    continue;

                result.Add(sourceTypeAttribute.Key, item);
            }

            return result;
        }
        catch (Exception e)
        {
            // throw; rethrows the caught exception with its original stack trace, as the other
            // catch blocks in this class do.
            throw;
        }
    }
    
    public bool SourcesUninstallOperations(string sourceName = "")
    {
        try
        {
            // Stays false when no installer type is found. Otherwise it ends up holding the value
            // returned by the last installer's Uninstall, because each result overwrites the one
            // before.
            var result = false;
            // Finds every class implementing ISourceInstallation under SourcePath; each one is
            // then resolved from the service provider.
            var installerTypes = _sourceTypeFinder.FindClassesOfType(typeof(ISourceInstallation),
                    _config.SourcePath)
                .ToList();
            foreach (var item in installerTypes)
            {
                var sourceInstaller = _serviceProvider.GetService(item);
                // Each Uninstall runs on the thread pool and Wait blocks until it finishes, so
                // installers run one after another. A failure surfaces as an AggregateException
                // thrown by Wait.
                Task.Run(async () => { result = await (sourceInstaller as ISourceInstallation).Uninstall(); })
                    .Wait();
            }

            return result;
        }
        catch (Exception e)
        {
            throw;
        }
    }

    /// <summary>
    /// Get Only Source Names
    /// </summary>
    /// <param name="sourceName"></param>
    /// <returns></returns>
    public List<string> GetSourceNamesOnly(string sourceName = "")
    {
        List<string> result;
        try
        {
            // Unlike GetSourceNames, this reads SourceType.Name rather than Key, and drops types
            // whose attribute is missing or whose Name is empty.
            result = FindSourceTypes(sourceName).Select(x => x.GetCustomAttribute<SourceType>()).Where(
                a => a != null && !string.IsNullOrEmpty(a.Name)).Select(a => a.Name).ToList();
        }
        catch (Exception e)
        {
            throw;
        }

        return result;
    }

    public List<Type> GetSourceTargetTypes(string sourceName)
    {
        try
        {
            // Only the first found type is used.
            var sourceType = FindSourceTypes(sourceName).FirstOrDefault();

            // If no type carries a matching key and the name maps to the LorlaNor enum value, the
            // first IAbstract type found in the source folder is used as a fallback.
            if (sourceType == default && SourceTypeEnumExtensions.ToSourceTypeEnum(sourceName) ==
                SourceTypeEnum.LorlaNor)
                sourceType = _sourceTypeFinder.FindClassesOfType(typeof(IAbstract), _config.SourcePath)
                    .FirstOrDefault();

            if (sourceType != default)
            {
                // The mapping models are read from LorlaNor.Abstract.Entities.dll, which must sit
                // in the same folder as the source assembly. Assembly.LoadFrom throws if that file
                // is missing.
                var sourceFolder = Directory.GetParent(sourceType.Assembly.Location);
                var assembly = Assembly.LoadFrom($"{sourceFolder}{Path.DirectorySeparatorChar}LorlaNor.Abstract.Entities.dll");
                // The mapping models are the IMappingModel classes in that single loaded assembly.
                return _sourceTypeFinder.FindClassesOfType(typeof(IMappingModel), new List<Assembly>() { assembly })
                    .ToList();
            }

            // Returns null, not an empty list, when no source type could be resolved.
            return null;
        }
        catch (Exception e)
        {
            throw;
        }
    }

    /// <summary>
    /// Get Source Methods info
    /// </summary>
    /// <param name="sourceName">Source Name</param>
    /// <param name="methodName">Method Name</param>
    /// <param name="requestType">Request Type</param>
    /// <returns>List of Method Name -> MethodInfo</returns>
    public TDictionary GetMethodInfos(string sourceName = "", string methodName = "", string requestType = "")
    {
        try
        {
            var result = new TDictionary();
            // Only methods marked with both DisplayName and Show reach this point, so the
            // DisplayName cast below always has an attribute to read.
            var methods = FindMethods(sourceName, methodName, requestType);
            // A display name that several source types offer is listed once, with the first method found.
            foreach (var item in methods)
                result.TryAdd(((DisplayName)item.GetCustomAttribute(typeof(DisplayName)))!.Name, item);


            return result;
        }
        catch (Exception e)
        {
            throw;
        }
    }

    /// <summary>
    /// Get Only Methods
    /// </summary>
    /// <returns>List of Source Method</returns>
    public IEnumerable<object> GetMethodsOnly(string sourceName = "", string methodName = "",
        string requestType = "")
    {
        try
        {
            // Use new system-based method finding
            var methodInfos = FindIntegrationMethods(sourceName, methodName, requestType);

            // Turns each method into one or more anonymous records. The attribute checked first
            // wins: integration gives priority 0, lookup gives 1 and callbacks give 2. A method
            // with two callback attributes yields two records, and lookup records report entity
            // and sub-entity 0. Distinct compares anonymous records by all their property values,
            // so identical records from different methods collapse into one.
            var result = methodInfos
                .SelectMany(x =>
                {
                    // Check for IntegrationMethodAttribute first
                    var integrationAttr = x.GetCustomAttribute<IntegrationMethodAttribute>();
                    if (integrationAttr != null)
                    {
                        return new[]
                        {
                            new
                            {
                                displayName = integrationAttr.DisplayName,
                                operationKind = (int)integrationAttr.OperationKind,
                                entityType = integrationAttr.EntityType,
                                subEntityType = integrationAttr.SubEntityType,
                                priority = 0
                            }
                        }.AsEnumerable();
                    }

                    // Check for LookupMethodAttribute
                    var lookupAttr = x.GetCustomAttribute<LookupMethodAttribute>();
                    if (lookupAttr != null)
                    {
                        return new[]
                        {
                            new
                            {
                                displayName = lookupAttr.DisplayName,
                                operationKind = (int)OperationKind.Lookup,
                                entityType = 0,
                                subEntityType = 0,
                                priority = 1
                            }
                        }.AsEnumerable();
                    }

                    // Check for CallbackMethodAttribute
                    var callbackAttrs = x.GetCustomAttributes<CallbackMethodAttribute>().ToList();
                    if (callbackAttrs.Any())
                    {
                        return callbackAttrs.Select(callbackAttr => new
                        {
                            displayName = callbackAttr.DisplayName,
                            operationKind = (int)OperationKind.Read,
                            entityType = callbackAttr.EntityType,
                            subEntityType = callbackAttr.SubEntityType,
                            priority = 2
                        });
                    }

                    // Fall back to the method name
                    return new[]
                    {
                        new
                        {
                            displayName = x.Name,
                            operationKind = 0,
                            entityType = 0,
                            subEntityType = 0,
                            priority = 0
                        }
                    }.AsEnumerable();
                })
                .Distinct()
                .ToList();

            return result;
        }
        catch (Exception e)
        {
            throw;
        }
    }

    /// <summary>
    /// Get Source Instance Type
    /// </summary>
    /// <param name="sourceName"></param>
    /// <returns></returns>
    public async Task<IAbstract> GetInstanceOfType(string sourceName)
    {
        try
        {
            // Takes the first found type. If the name matches no type, type is null and the next
            // line throws NullReferenceException, which the catch rethrows.
            var type = FindSourceTypes(sourceName).FirstOrDefault();
            // Uses the first public constructor reported by reflection. Each of its parameters is
            // resolved from EngineContext.Current, not from the injected service provider.
            var parameters = type.GetConstructors()[0].GetParameters();
            var ctorParams = new object[parameters.Length];
            foreach (var param in parameters.OrderBy(x => x.Position))
            {
                ctorParams[param.Position] = EngineContext.Current.Resolve(param.ParameterType);
            }

            return Activator.CreateInstance(type, ctorParams) as IAbstract;
        }
        catch (Exception e)
        {
            throw;
        }
    }

    /// <summary>
    /// Invoke Method
    /// </summary>
    /// <param name="sourceName">Source Name</param>
    /// <param name="methodName">Method Name</param>
    /// <param name="isDirectCall">directly call the method, without considering we have changed the attribute prefix</param>
    /// <param name="projectMethodInfoModel">Set Method of Source Extensions based on project</param>
    /// <param name="methodParameters">Method Parameters</param>
    /// <returns>return by invoked method</returns>
    public async Task<object> InvokeMethod(string sourceName, string methodName, bool isDirectCall = false,
        ProjectMethodInfoModel projectMethodInfoModel = null, params object[] methodParameters)
    {
        // A new source instance is built on every call.
        var sourceInstance = await GetInstanceOfType(sourceName);
        MethodInfo methodInfo = null;
        if (isDirectCall)
        {
            // A direct call looks up the public CLR method name on the instance's runtime type; an
            // overloaded name makes GetMethod throw AmbiguousMatchException. Otherwise the name is
            // matched against integration, lookup and callback display names of any kind, and the
            // first match is used.
            methodInfo = sourceInstance.GetType().GetMethod(methodName);
        }
        else
        {
            methodInfo = FindIntegrationMethods(sourceName, methodName).FirstOrDefault();
        }

        var setParamsResult = SetParameters(methodInfo, projectMethodInfoModel, methodParameters);

        // A return type counts as awaitable when it has a public GetAwaiter method, such as Task
        // or Task<T>.
        var isAwaitable = methodInfo.ReturnType.GetMethod("GetAwaiter") != null;
        object result = null;
        if (isAwaitable)
        {
            // For a generic awaitable such as Task<T>, awaiting through dynamic yields the T
            // value. A non-generic Task is awaited only for completion, so result stays null.
            if (methodInfo.ReturnType.IsGenericType)
            {
                result = await (dynamic)methodInfo.Invoke(sourceInstance, setParamsResult);
            }
            else
            {
                await (Task)methodInfo.Invoke(sourceInstance, setParamsResult);
            }
        }
        else if (methodInfo.ReturnType == typeof(void))
        {
            // A void method also leaves result null.
            methodInfo.Invoke(sourceInstance, setParamsResult);
        }
        else
        {
            result = methodInfo.Invoke(sourceInstance, setParamsResult);
        }

        return result;
    }

    /// <summary>
    /// Test Source
    /// </summary>
    /// <param name="sourceName"></param>
    /// <returns></returns>
    public async Task<SourceTestReponse> TestSource(string sourceName)
    {
        // Calls SourceConnectTestAsync by its CLR name. The as cast gives null if the method's
        // result is not a SourceTestReponse.
        return await InvokeMethod(sourceName, "SourceConnectTestAsync", true) as SourceTestReponse;
    }
    #endregion
}
