/*
 * Contract for listing sources and their methods, uninstalling sources, creating a source
 * instance, invoking a method by name, and testing a source.
 */
using EntityModel;
using Newtonsoft.Json;
using LorlaNor.Abstract.Shared;
using LorlaNor.Core.Objects;

namespace LorlaNor.Services.SourceOperations
{
    public interface ISourceOperation
    {
        TDictionary GetSourceNames(string sourceName = "");

        bool SourcesUninstallOperations(string sourceName = "");

        List<string> GetSourceNamesOnly(string sourceName = "");

        List<Type> GetSourceTargetTypes(string sourceName);

        TDictionary GetMethodInfos(string sourceName = "", string methodName = "", string requestType = "");

        IEnumerable<object> GetMethodsOnly(string sourceName = "", string methodName = "", string requestType = "");

        Task<IAbstract> GetInstanceOfType(string sourceName);

        /// <summary>
        /// Because methodParameters is a params array that follows optional parameters, passing
        /// arguments positionally requires supplying isDirectCall and projectMethodInfoModel first,
        /// or naming methodParameters.
        /// </summary>
        Task<object> InvokeMethod(string sourceName, string methodName, bool isDirectCall = false, ProjectMethodInfoModel projectMethodInfoModel = null, params object[] methodParameters);

        Task<SourceTestReponse> TestSource(string sourceName);
    }
}
