/*
 * Pulls data from a project method's source and hands it to the target method, either as a hook
 * call or as a test call. For hook calls on targets other than Info, it records each target
 * response row in the CheckList or CheckListLog tables. RunHook loads the method info into
 * _prjMethod and resolves _parameterType. It then calls SetScriptRunners, which compiles the
 * unique and check scripts and sets _isTyped, and WriteToCheckList runs those scripts through
 * RunScript for each response item. All of this state lives in instance fields, so
 * SetScriptRunners must run before any check list write. Web socket sources are instead forwarded
 * message by message to InHookRunner.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Dynamic;
using LorlaNor.Core;
using LorlaNor.Core.Misc;
using Microsoft.CodeAnalysis.Scripting;
using Serilog;
using EntityModel.Internal;
using EntityModel.CheckList;
using System.Net.Http.Json;
using LorlaNor.Abstract.Shared.Extension;
using LorlaNor.Core.Extension;
using LorlaNor.Core.Rest;
using LorlaNor.Abstract.Shared;
using System.Threading.Channels;
using LorlaNor.Services.SourceOperations;
using Serilog.Context;
using MongoDB.Driver;
using LorlaNor.Core.Entities;
using Microsoft.CSharp.RuntimeBinder;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;
using MetadataReference = Microsoft.CodeAnalysis.MetadataReference;
using EntityModel.Enum;

namespace LorlaNor.Services.Misc.MethodRunners
{
    public class HookRunner
    {
        private readonly IQueryRepository<SourceMethod> _SourceMethodDatabase;
        private readonly IQueryRepository<Project> _ProjectDatabase;
        private readonly IQueryRepository<Source> _SourceDatabase;
        private readonly IQueryRepository<ProjectMethod> _ProjectMethodDatabase;
        private readonly IQueryRepository<CheckList> _CheckListDatabase;
        private readonly IQueryRepository<CheckListLog> _CheckListLogsDatabase;
        private readonly ISourceOperation _SourceOperation;

        public HookRunner(IQueryRepository<SourceMethod> SourceMethodDatabase,
            IQueryRepository<Project> ProjectDatabase,
            IQueryRepository<Source> SourceDatabase,
            IQueryRepository<ProjectMethod> ProjectMethodDatabase,
            IQueryRepository<CheckList> CheckListDatabase,
            IQueryRepository<CheckListLog> CheckListLogsDatabase,
            ISourceOperation SourceOperation)
        {
            _SourceMethodDatabase = SourceMethodDatabase;
            _ProjectDatabase = ProjectDatabase;
            _SourceDatabase = SourceDatabase;
            _ProjectMethodDatabase = ProjectMethodDatabase;
            _CheckListDatabase = CheckListDatabase;
            _CheckListLogsDatabase = CheckListLogsDatabase;
            _SourceOperation = SourceOperation;
        }

        /// <summary>
        /// Compiled delegates for the project's UniqueScript and CheckScript. _checkScriptRunner is
        /// set only when CheckScript is non-empty, and RunScript tests the same condition before
        /// calling it.
        /// </summary>
        private ScriptRunner<object> _uniqueScriptRunner;
        private ScriptRunner<object> _checkScriptRunner;
        /// <summary>
        /// Resolved from SrcParserType in RunHook. It decides whether a source value is wrapped in
        /// a one-element array, and it is the T of the Globals&lt;T&gt; that typed scripts receive.
        /// </summary>
        private Type _parameterType;
        private ProjectMethodInfoModel _prjMethod;
        /// <summary>
        /// Globals object for the untyped scripts. Its item field holds the current record after
        /// ToExpandoObject, and the same instance is reused for every record.
        /// </summary>
        private Global _global = new Global();
        /// <summary>
        /// _fieldInfo and _instance are only set on the _isTyped branch. RunScript reads them only
        /// when _isTyped is true.
        /// </summary>
        private System.Reflection.FieldInfo _fieldInfo = null;
        private object _instance = null;
        /// <summary>
        /// Set by SetScriptRunners; it picks both how the scripts are compiled and how RunScript
        /// hands them the record.
        /// </summary>
        private bool _isTyped = false;

        /// <summary>
        /// Logs and returns false when the method info, the source call or the parser type check
        /// fails, and otherwise returns true. isHook picks RealisazeHook over RealisazeTest for the
        /// target, and only hook calls write check list rows.
        /// </summary>
        public async Task<bool> RunHook(string jsonSource, int projectMethodId, bool isHook)
        {
            // Adds ProjectMethodId to every Serilog event written in this async flow until the
            // method returns, including events from awaited calls.
            using var _ = LogContext.PushProperty("ProjectMethodId", projectMethodId);
            // Collects the started, unawaited WriteToCheckList tasks so that later items can be
            // sent while earlier rows are written.
            var taskList = new List<Task>();
            var prjMethod = await _SourceOperation.GetProjectMethodInfo(projectMethodId);
            if (prjMethod.Status == LorlaNor.Abstract.Shared.Status.Error)
            {
                Log.Error(prjMethod.Message);
                return false;
            }
            _prjMethod = prjMethod.Result;

            if (_prjMethod.SrcMethodIsWs)
            {
                // The token is passed to the web socket call and is never cancelled in this
                // method.
                var cts = new CancellationTokenSource();
                var sourceResponse = await _SourceOperation.RealisazeWebSocketTest(_prjMethod.SrcMethodId, cts);
                if (sourceResponse.Status == LorlaNor.Abstract.Shared.Status.Error)
                {
                    Log.Error(sourceResponse.Message);
                    return false;
                }

                var inHookRunner = new InHookRunner(_SourceMethodDatabase, _ProjectDatabase, _SourceDatabase, _ProjectMethodDatabase, _SourceOperation);
                // Messages are awaited one after another and passed with the project and project
                // method ids; this class writes no check list rows for them.
                foreach (var message in sourceResponse.Result.Result) 
                {
                    await inHookRunner.RunHook(message, _prjMethod.ProjectId, _prjMethod.ProjectMethodId);
                }

                return true;
            }
            else
            {
                // Example: typeof(string[]).Name is "String[]", so the lookup below resolves
                // System.String[] and each Excel row is sent as an array.
                if (_prjMethod.TrgSourceType == SourceTypeEnum.Excel) _prjMethod.SrcParserType = typeof(string[]).Name;
                var sourceResponse = await _SourceOperation.RealisazeTest(_prjMethod.SrcMethodId, jsonSource);
                if (sourceResponse.Status == LorlaNor.Abstract.Shared.Status.Error)
                {
                    Log.Error(sourceResponse.Message);
                    return false;
                }

                // The parser type is tried with a "System." prefix first, so a short name such as
                // "String[]" resolves. A name that neither lookup resolves is refused below.
                _parameterType = Type.GetType($"System.{_prjMethod.SrcParserType}") ?? Type.GetType(_prjMethod.SrcParserType);
                // Only array or ITuple types pass. A Dictionary array, whose name starts with
                // "Dictionary", still passes and later takes the untyped script path.
                if (_parameterType == null || !(_parameterType.IsAssignableTo(typeof(Array)) || _parameterType.IsAssignableTo(typeof(ITuple))))
                {
                    Log.Error("LorlaNor projelerinde Parametre tipi object demek Array demek olmalıdır. ( Dönen nesnenin object[] arrayi olmasını sağlamak için return new object[] { parametre })");
                    return false;
                }

                // Must follow the type resolution, because the scripts compile against
                // _parameterType and the branches below read _isTyped.
                SetScriptRunners();

                object[] sourceResult = null;
                if (_prjMethod.SrcMethodIsParallel)
                {
                    // For parallel sources, Value is cast to ISplitJson and DeleteFile is awaited
                    // before Values is enumerated.
                    var splitJsonModel = (ISplitJson)sourceResponse.Result.Result.Value;
                    await splitJsonModel.DeleteFile();

                    foreach (var item in sourceResponse.Result.Result.Values)
                    {
                        // Example: a tuple type wraps each value as a one-record batch, while a
                        // String[] type casts the value itself to object[], so one value becomes
                        // several records.
                        var realResult = !_parameterType.IsArray ? new object[] { item } : (object[])item;
                        if (_isTyped)
                        {
                            sourceResult = (object[])(isHook ? await _SourceOperation.RealisazeHook(_prjMethod.TrgMethodId, _parameterType, realResult) :
                                await _SourceOperation.RealisazeTest(_prjMethod.TrgMethodId, _parameterType, realResult));
                            if (isHook && _prjMethod.TrgSourceType != SourceTypeEnum.Info)
                            {
                                // sourceResult[0] is taken as the CoreResponse, whose Items match
                                // realResult by position when the rows are written.
                                taskList.Add(WriteToCheckList(sourceResult, (CoreResponse)sourceResult[0], realResult));
                            }
                        }
                        else
                        {
                            // Fills the shared _global from the value. RunScript sets _global.item
                            // again for each record before any script runs.
                            _global.item = item.ToExpandoObject();

                            sourceResult = (object[])(isHook ? await _SourceOperation.RealisazeHook(_prjMethod.TrgMethodId, _parameterType, realResult) :
                                await _SourceOperation.RealisazeTest(_prjMethod.TrgMethodId, _parameterType, realResult));
                            if (isHook && _prjMethod.TrgSourceType != SourceTypeEnum.Info)
                            {
                                taskList.Add(WriteToCheckList(sourceResult, (CoreResponse)sourceResult[0], realResult));
                            }
                        }
                    }
                }
                else
                {
                    // A non-parallel source gives one Value, which is either the whole array of
                    // records or a single tuple-like record.
                    object finalResult = sourceResponse.Result.Result.Value;

                    object[] items = !_parameterType.IsArray ? new object[] { finalResult } : (object[])finalResult;
                    if (!_parameterType.IsArray)
                    {
                        // Only non-array values go into _global here. The null-conditional leaves
                        // item null when the source value is null.
                        _global.item = finalResult?.ToExpandoObject();
                    }

                    if (_isTyped)
                    {
                        sourceResult = (object[])(isHook ? await _SourceOperation.RealisazeHook(_prjMethod.TrgMethodId, _parameterType, items) :
                        await _SourceOperation.RealisazeTest(_prjMethod.TrgMethodId, _parameterType, items));

                        if (isHook && _prjMethod.TrgSourceType != SourceTypeEnum.Info)
                        {
                            taskList.Add(WriteToCheckList(sourceResult, (CoreResponse)sourceResult[0], items)); 
                        }

                    }
                    else
                    {
                        sourceResult = (object[])(isHook ? await _SourceOperation.RealisazeHook(_prjMethod.TrgMethodId, _parameterType, items) :
                                           await _SourceOperation.RealisazeTest(_prjMethod.TrgMethodId, _parameterType, items));

                        if (isHook && _prjMethod.TrgSourceType != SourceTypeEnum.Info)
                        {
                            taskList.Add(WriteToCheckList(sourceResult, (CoreResponse)sourceResult[0], items));
                        }
                    }
                }
            }

            // Blocks until every started check list write has finished. A failed write surfaces
            // here as an AggregateException.
            Task.WaitAll(taskList.ToArray());
            return true;
        }

        /// <summary>
        /// Globals type for untyped scripts, which read the record as item through dynamic binding.
        /// </summary>
        public class Global
        {
            public object item;
        }

        /// <summary>
        /// Closed over _parameterType by SetScriptRunners, so typed scripts see item with its real
        /// type.
        /// </summary>
        public class Globals<T>
        {
            public T item;
        }
        /// <summary>
        /// Each response item becomes one row: successes go to CheckList and failures go to
        /// CheckListLog. Each table is written with one bulk add, and only when it has rows.
        /// records are the items sent to the target, matched to the response items by position.
        /// </summary>
        public async Task WriteToCheckList(object[] sourceResult, CoreResponse response, object[] records)
        {
            // Times the whole write, script runs included, for the log entry at the end.
            var sw = Stopwatch.StartNew();

            List<CheckList> valuesToCheckList = new List<CheckList>();
            List<CheckListLog> valuesToCheckListLogs = new List<CheckListLog>();
            // The indented options are used only for SourceJson on failure rows.
            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };

            foreach (var responseItem in response.Items.Select((row, i) => (row, i)))
            {
                // The scripts run against the record that the response item answers.
                var (uniqueValue, checkValue) = await RunScript(records[responseItem.i]);
                // Only CoreItemType.Success makes a CheckList row; every other type goes to
                // CheckListLog.
                if (responseItem.row.Type == CoreItemType.Success)
                {
                    var checkList = new CheckList()
                    {
                        ProjectID = _prjMethod.ProjectId,
                        ProjectName = _prjMethod.ProjectName,
                        ProjectMethodID = _prjMethod.ProjectMethodId,
                        ProjectMethodName = _prjMethod.ProjectMethodName,
                        SourceMethodName = _prjMethod.SrcMethodName,
                        TargetMethodName = _prjMethod.TrgMethodName,
                        ModelType = _parameterType.Name,
                        CheckValue = checkValue,
                        UniqueID = uniqueValue,
                    };
                    ((IEntity)checkList).CreatedAt = DateTime.Now;
                    checkList.IsHook = true;
                    // Only success rows copy OffSystemTransfer from the response item.
                    checkList.OffSystemTransfer = responseItem.row.OffSystemTransfer;
                    valuesToCheckList.Add(checkList);
                }
                else
                {
                    // Failure rows also keep the source and target method ids and the target's
                    // JSON, description and referral link. SourceJson is the whole sourceResult as
                    // indented JSON, so it is identical on every row from one call.
                    var checkListLog = new CheckListLog()
                    {
                        ProjectID = _prjMethod.ProjectId,
                        ProjectName = _prjMethod.ProjectName,
                        ProjectMethodID = _prjMethod.ProjectMethodId,
                        ProjectMethodName = _prjMethod.ProjectMethodName,
                        SourceMethodID = _prjMethod.SrcMethodId,
                        SourceMethodName = _prjMethod.SrcMethodName,
                        TargetMethodId = _prjMethod.TrgMethodId,
                        TargetMethodName = _prjMethod.TrgMethodName,
                        ModelType = _parameterType.Name,
                        CheckValue = checkValue,
                        UniqueID = uniqueValue,
                        SourceJson = JsonSerializer.Serialize(sourceResult, options),
                        TargetJson = responseItem.row.TargetJson,
                        Description = responseItem.row.Description,
                        SourceReferralLink = responseItem.row.ReferralLink
                    };
                    ((IEntity)checkListLog).CreatedAt = DateTime.Now;
                    checkListLog.IsHook = true;
                    valuesToCheckListLogs.Add(checkListLog);

                }
            }

            // Empty lists are skipped, so a response with only successes writes nothing to
            // CheckListLog.
            if (valuesToCheckList.Count > 0) await _CheckListDatabase.BulkAdd(valuesToCheckList);
            if (valuesToCheckListLogs.Count > 0) await _CheckListLogsDatabase.BulkAdd(valuesToCheckListLogs);

            sw.Stop();
            // Seconds come from integer division, so a run of 1999 ms is logged as 1.
            Log.Logger.ForContext(new PropertyBagEnricher(_prjMethod.TrgSourceName, _prjMethod.TrgMethodName, "")).Warning($"Hook ile Tetiklenen Hedef Method: {valuesToCheckList.Count} Adet Başarılı,  {valuesToCheckListLogs.Count} Adet Başarısız Veriyi Cheklist Tablolarına yazmak için {sw.ElapsedMilliseconds / 1000}" + " "
                + $"sn  çalıştı.");
        }
        /// <summary>
        /// Compiles UniqueScript in every case and CheckScript only when it is non-empty, both
        /// against the globals type that _isTyped selects. It stores the resulting delegates for
        /// RunScript.
        /// </summary>
        private void SetScriptRunners()
        {
            // _isTyped is true when the type name does not start with "Dictionary". The true branch
            // compiles against the typed Globals<T>, and the false branch uses the dynamic Global.
            _isTyped = !_parameterType.Name.StartsWith("Dictionary");
            if (_isTyped)
            {
                // Only the assembly that defines _parameterType is added to the default script
                // references.
                var references = new List<MetadataReference> { MetadataReference.CreateFromFile(_parameterType.GetTypeInfo().Assembly.Location) };
                var type = typeof(Globals<>).MakeGenericType(_parameterType);
                // One Globals<T> instance and its item FieldInfo are kept, so RunScript can set
                // item by reflection before each run.
                _instance = Activator.CreateInstance(type);
                _fieldInfo = _instance.GetType().GetField("item");
                if (!string.IsNullOrEmpty(_prjMethod.CheckScript))
                {
                    var script = Microsoft.CodeAnalysis.CSharp.Scripting.CSharpScript
                    .Create<object>(_prjMethod.CheckScript, ScriptOptions.Default.AddReferences(references), _instance.GetType());
                    script.Compile();

                    _checkScriptRunner = script.CreateDelegate();
                }
                Script<object> uniqueScript = Microsoft.CodeAnalysis.CSharp.Scripting.CSharpScript
               .Create<object>(_prjMethod.UniqueScript, ScriptOptions.Default.AddReferences(references), _instance.GetType());
                uniqueScript.Compile();
                _uniqueScriptRunner = uniqueScript.CreateDelegate();
            }
            else
            {
                List<MetadataReference> references = new List<MetadataReference>();
                // The runtime binder and DynamicAttribute assemblies are referenced so scripts can
                // use dynamic member access on Global.item.
                references.Add(MetadataReference.CreateFromFile(typeof(RuntimeBinderException).GetTypeInfo().Assembly.Location));
                references.Add(MetadataReference.CreateFromFile(typeof(System.Runtime.CompilerServices.DynamicAttribute).GetTypeInfo().Assembly.Location));

                if (!string.IsNullOrEmpty(_prjMethod.CheckScript))
                {
                    var script = Microsoft.CodeAnalysis.CSharp.Scripting.CSharpScript
                    .Create(_prjMethod.CheckScript, ScriptOptions.Default.AddReferences(references), typeof(Global));
                    script.Compile();

                    _checkScriptRunner = script.CreateDelegate();
                }
                Script<object> uniqueScript = Microsoft.CodeAnalysis.CSharp.Scripting.CSharpScript
               .Create(_prjMethod.UniqueScript, ScriptOptions.Default.AddReferences(references), typeof(Global));
                uniqueScript.Compile();
                _uniqueScriptRunner = uniqueScript.CreateDelegate();
            }
        }


        /// <summary>
        /// Runs the compiled scripts on one record and returns their results as strings; checkValue
        /// stays empty when there is no CheckScript. Each branch writes the record into a shared
        /// globals object, so each script reads the record that was set last.
        /// </summary>
        private async Task<(string uniqueValue, string checkValue)> RunScript(object item)
        {
            string uniqueValue = "";
            string checkValue = "";
            if (_isTyped)
            {
                // Sets Globals<T>.item by reflection, because T is only known at run time.
                _fieldInfo.SetValue(_instance, item);
                uniqueValue = (await _uniqueScriptRunner(_instance)).ToString();
                if (!string.IsNullOrEmpty(_prjMethod.CheckScript))
                {
                    checkValue = (await _checkScriptRunner(_instance)).ToString();
                }
            }
            else
            {

                // Converts the record with ToExpandoObject before storing it, so untyped scripts
                // can read its members through dynamic access.
                _global.item = item.ToExpandoObject();
                uniqueValue = (await _uniqueScriptRunner(_global)).ToString();
                if (!string.IsNullOrEmpty(_prjMethod.CheckScript))
                {
                    checkValue = (await _checkScriptRunner(_global)).ToString();
                }
            }

            return (uniqueValue, checkValue);
        }
    }
}
