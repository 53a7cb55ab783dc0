/*
 * Runs each entry of jsonSource through the project method's source and passes the result straight
 * to the target through RealisazeHook, with no scripts and no check list rows. Info first loads
 * the method info into _prjMethod. For web socket sources, every received message goes to
 * InfoInHookRunner. Otherwise each entry gets its own source call and its own resolution of
 * _parameterType, and the records are sent as one batch, or per split value for parallel sources.
 * It returns false when the method info or the parser type cannot be resolved.
 */
using EntityModel.Internal;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CSharp.RuntimeBinder;
using Serilog;
using System.Runtime.CompilerServices;
using LorlaNor.Abstract.Shared;
using LorlaNor.Core;
using LorlaNor.Core.Extension;
using LorlaNor.Services.SourceOperations;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

namespace LorlaNor.Services.Misc.MethodRunners
{
    public class InfoRunner
    {
        private readonly IQueryRepository<SourceMethod> _SourceMethodDatabase;
        private readonly IQueryRepository<Project> _ProjectDatabase;
        private readonly IQueryRepository<Source> _SourceDatabase;
        private readonly IQueryRepository<ProjectMethod> _ProjectMethodDatabase;
        private readonly ISourceOperation _SourceOperation;

        public InfoRunner(IQueryRepository<SourceMethod> SourceMethodDatabase,
            IQueryRepository<Project> ProjectDatabase,
            IQueryRepository<Source> SourceDatabase,
            IQueryRepository<ProjectMethod> ProjectMethodDatabase,
            ISourceOperation SourceOperation)
        {
            _SourceMethodDatabase = SourceMethodDatabase;
            _ProjectDatabase = ProjectDatabase;
            _SourceDatabase = SourceDatabase;
            _ProjectMethodDatabase = ProjectMethodDatabase;
            _SourceOperation = SourceOperation;
        }

        /// <summary>
        /// Both fields are overwritten on every Info call and hold that call's state.
        /// </summary>
        private Type _parameterType;
        private ProjectMethodInfoModel _prjMethod;

        /// <summary>
        /// Returns false when GetProjectMethodInfo fails or finds no project method.
        /// </summary>
        public async Task<bool> Info(List<string> jsonSource, int projectMethodId)
        {
            var prjMethod = await _SourceOperation.GetProjectMethodInfo(projectMethodId);
            if (prjMethod.Status == LorlaNor.Abstract.Shared.Status.Error || prjMethod.Result == null)
            {
                Log.Error(prjMethod.Message);
                return false;
            }
            _prjMethod = prjMethod.Result;

            if (_prjMethod.SrcMethodIsWs)
            {
                var cts = new CancellationTokenSource();
                var sourceResponse = await _SourceOperation.RealisazeWebSocketTest(_prjMethod.SrcMethodId, cts);
                // Each message is passed to a new InfoInHookRunner as a one-item list, together
                // with the project method id.
                var inHookRunner = new InfoInHookRunner(_SourceMethodDatabase, _ProjectDatabase, _SourceDatabase, _ProjectMethodDatabase, _SourceOperation);

                foreach (var message in sourceResponse.Result.Result)
                {
                    await inHookRunner.Info(new List<string> { message }, _prjMethod.ProjectMethodId);
                }

                return true;
            }

            else
            {
                // Each entry is a separate source call, and an empty list returns true without
                // sending anything.
                foreach (var item in jsonSource)
                {
                    var sourceResponse = await _SourceOperation.RealisazeTest(_prjMethod.SrcMethodId, item);
                    // Example: "String[]" is not found as a bare name, then resolves as
                    // System.String[].
                    _parameterType = Type.GetType(_prjMethod.SrcParserType);

                    // The bare name is tried first here, the reverse of the order in HookRunner.
                    // The "System." prefix is tried only when that lookup fails or gives a type
                    // that is neither an array nor a tuple, and a type it does not find keeps the first.
                    if (_parameterType == null || (!_parameterType.IsArray && !_parameterType.IsAssignableTo(typeof(ITuple)))) _parameterType = Type.GetType($"System.{_prjMethod.SrcParserType}") ?? _parameterType;
                    // Unlike in HookRunner, a type that is neither an array nor a tuple is
                    // accepted here; only a name that cannot be resolved stops the run.
                    if (_parameterType == null)
                    {
                        Log.Error($"Parametre tipi bulunamadı: {_prjMethod.SrcParserType}");
                        return false;
                    }

                    if (_prjMethod.SrcMethodIsParallel)
                    {
                        // As in HookRunner, the split result's file is deleted through ISplitJson
                        // before its Values are sent one by one.
                        var splitJsonModel = (ISplitJson)sourceResponse.Result.Result.Value;
                        await splitJsonModel.DeleteFile();

                        foreach (var value in sourceResponse.Result.Result.Values)
                        {
                            // Non-array types send each value as a one-record batch, and array
                            // types send the value's elements.
                            var realResult = !_parameterType.IsArray ? new object[] { value } : (object[])value;
                            await _SourceOperation.RealisazeHook(_prjMethod.TrgMethodId, _parameterType, realResult);
                        }
                    }
                    else
                    {
                        object finalResult = sourceResponse.Result.Result.Value;
                        object[] items = !_parameterType.IsArray ? new object[] { finalResult } : (object[])finalResult;
                        // The target's return value is not used, so a failed target call does not
                        // change the result of Info.
                        await _SourceOperation.RealisazeHook(_prjMethod.TrgMethodId, _parameterType, items);
                    }
                }
                return true;
            }
        }
    }
}
