/*
 * Turns the per-item results of a re-sent target method into checklist records. WriteToCheckList
 * walks the response items alongside the records in the first source argument. For each record it
 * runs two compiled C# scripts, one for a unique id and one for an optional check value. Each pair
 * becomes either a success CheckList row or a failure CheckListLog row carrying both sides' JSON.
 * SetScriptRunners compiles the scripts against a strongly typed Globals<T> host or a dynamic
 * Global host, and RunScript reuses that single host for every record, so records are processed
 * one at a time. Both lists are bulk-written at the end.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LorlaNor.Abstract.Shared;
using LorlaNor.Core;
using LorlaNor.Core.Extension;
using LorlaNor.Core.Misc;
using LorlaNor.Services.SourceOperations;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections;
using EntityModel.Internal;
using EntityModel.CheckList;
using System.Diagnostics;
using Serilog;

namespace LorlaNor.Services.Misc.MethodRunners
{
    public class ChecklistRunner
    {
        private readonly IQueryRepository<SourceMethod> _SourceMethodDatabase;
        private readonly IQueryRepository<Project> _ProjectDatabase;
        private readonly IQueryRepository<Source> _SourceDatabase;
        private readonly IQueryRepository<ProjectMethod> _ProjectMethodDatabase;
        private readonly IQueryRepository<EntityModel.CheckList.CheckList> _CheckListDatabase;
        private readonly IQueryRepository<EntityModel.CheckList.CheckListLog> _CheckListLogsDatabase;
        private readonly ISourceOperation _SourceOperation;
        public ChecklistRunner(IQueryRepository<SourceMethod> SourceMethodDatabase, IQueryRepository<Project> ProjectDatabase, IQueryRepository<Source> SourceDatabase, IQueryRepository<ProjectMethod> ProjectMethodDatabase, IQueryRepository<EntityModel.CheckList.CheckList> CheckListDatabase, IQueryRepository<EntityModel.CheckList.CheckListLog> CheckListLogsDatabase, ISourceOperation SourceOperation)
        {
            _SourceMethodDatabase = SourceMethodDatabase;
            _ProjectDatabase = ProjectDatabase;
            _SourceDatabase = SourceDatabase;
            _ProjectMethodDatabase = ProjectMethodDatabase;
            _CheckListDatabase = CheckListDatabase;
            _CheckListLogsDatabase = CheckListLogsDatabase;
            _SourceOperation = SourceOperation;
        }

        #region WriteToChecklist
        /// <summary>
        /// Compiled from UniqueScript and invoked by RunScript for every record, so
        /// SetScriptRunners must have built it before WriteToCheckList runs.
        /// </summary>
        private Microsoft.CodeAnalysis.Scripting.ScriptRunner<object>? _uniqueScriptRunner = null;
        /// <summary>
        /// Assigned only when CheckScript is non-empty; RunScript checks the same condition before
        /// calling it.
        /// </summary>
        private Microsoft.CodeAnalysis.Scripting.ScriptRunner<object> _checkScriptRunner;
        /// <summary>
        /// Decides typed versus dynamic script mode, and its Name is stored as ModelType on every
        /// row.
        /// </summary>
        private Type _parameterType;
        /// <summary>
        /// Supplies both scripts and the project, method and source ids and names copied into each
        /// row.
        /// </summary>
        private ProjectMethodInfoModel _prjMethod;
        /// <summary>
        /// The single host for dynamic mode; its item field is overwritten for each record.
        /// </summary>
        private Global _global = new Global();
        private FieldInfo _fieldInfo = null;
        private object _instance = null;
        /// <summary>
        /// True unless the parameter type's name begins with Dictionary.
        /// </summary>
        private bool _isTyped = false;
        /// <summary>
        /// Indented output, used only for SourceJson in failure logs.
        /// </summary>
        private JsonSerializerOptions jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };
        /// <summary>
        /// Script host for dictionary-shaped records: scripts reach item, an ExpandoObject behind
        /// an object field, through the dynamic binder.
        /// </summary>
        public class Global
        {
            public object item;
        }
        /// <summary>
        /// Typed script host; SetScriptRunners closes it over the parameter type and finds this
        /// field by the name item, so renaming the field breaks that lookup.
        /// </summary>
        public class Globals<T>
        {
            public T item;
        }

        /// <summary>
        /// sourceResult[0] must be an IList with at least one element per response item, because
        /// response item i is paired with element i of that list.
        /// </summary>
        public async Task WriteToCheckList(object[] sourceResult, CoreResponse response)
        {

            var sw = Stopwatch.StartNew();

            // A working copy, so the caller's array is left unchanged; only slot 0 is swapped per
            // item and the other arguments stay as given.
            var sourceResultTemp = new object[sourceResult.Length];
            for (int i = 0; i < sourceResultTemp.Length; i++)
            {
                sourceResultTemp[i] = sourceResult[i];
            }

            List<EntityModel.CheckList.CheckList> valuesToCheckList = new List<EntityModel.CheckList.CheckList>();
            List<EntityModel.CheckList.CheckListLog> valuesToCheckListLogs = new List<EntityModel.CheckList.CheckListLog>();


            foreach (var (responseItem, index) in response.Items.Select((row, i) => (row, i)))
            {

                // Example: with sourceResult = [list of three records, x], response item 1 yields
                // a working array of [record 1, x].
                sourceResultTemp[0] = ((IList)sourceResult[0])[index];

                // Both scripts run for successes and failures alike, before the branch on the item
                // type.
                var (uniqueValue, checkValue) = await RunScript(sourceResultTemp[0]);

                if (responseItem.Type == CoreItemType.Success)
                {
                    var checkListItem = new EntityModel.CheckList.CheckList()
                    {
                        ProjectID = _prjMethod.ProjectId,
                        ProjectName = _prjMethod.ProjectName,
                        ProjectMethodID = _prjMethod.ProjectMethodId,
                        ProjectMethodName = _prjMethod.ProjectMethodName,
                        SourceMethodName = _prjMethod.SrcMethodName,
                        TargetMethodName = _prjMethod.TrgMethodName,
                        ModelType = _parameterType.Name,
                        CheckValue = checkValue,
                        UniqueID = uniqueValue
                    };
                    ((LorlaNor.Core.Entities.IEntity)checkListItem).CreatedAt = DateTime.Now;
                    valuesToCheckList.Add(checkListItem);
                }
                else
                {
                    var checkListLogItem = new EntityModel.CheckList.CheckListLog()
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
                        SourceJson = JsonSerializer.Serialize(sourceResultTemp, jsonOptions),
                        TargetJson = responseItem.TargetJson,
                        Description = responseItem.Description,
                        SourceReferralLink = responseItem.ReferralLink
                    };
                    ((LorlaNor.Core.Entities.IEntity)checkListLogItem).CreatedAt = DateTime.Now;
                    valuesToCheckListLogs.Add(checkListLogItem);
                }
            }

            // Each bulk write runs on the thread pool and is waited on synchronously; an empty
            // list skips its write.
            if (valuesToCheckList.Count > 0)
                Task.Run(async () =>
                {
                    await _CheckListDatabase.BulkAdd(valuesToCheckList);
                }).Wait();

            if (valuesToCheckListLogs.Count > 0)
                Task.Run(async () =>
                {
                    await _CheckListLogsDatabase.BulkAdd(valuesToCheckListLogs);
                }).Wait();
            sw.Stop();
            // Elapsed time is logged in whole seconds by integer division, so 1999 ms shows as 1.
            Log.Logger.ForContext(new PropertyBagEnricher(_prjMethod.TrgSourceName, _prjMethod.TrgMethodName, "")).Warning($"Tekrar Gönderimi Yapılan Hedef Method: {valuesToCheckList.Count} Adet Başarılı,  {valuesToCheckListLogs.Count} Adet Başarısız Veriyi Cheklist Tablolarına yazmak için {sw.ElapsedMilliseconds / 1000} sn  çalıştı.");
        }
        private void SetScriptRunners()
        {
            // Type.Name for Dictionary<string, object> is Dictionary`2, which selects dynamic
            // mode; any other name selects typed mode.
            _isTyped = !_parameterType.Name.StartsWith("Dictionary");

            if (_isTyped)
            {
                // Adds the parameter type's assembly so scripts can name that type and its
                // members.
                var references = new List<MetadataReference>
                {
                    MetadataReference.CreateFromFile(_parameterType.GetTypeInfo().Assembly.Location)
                };

                // Closing Globals<T> over the runtime type lets compiled scripts read item with
                // its real static type.
                Type classType = typeof(Globals<>).MakeGenericType(_parameterType);

                _instance = Activator.CreateInstance(classType);
                _fieldInfo = _instance.GetType().GetField("item");


                // The check script is optional, but the unique script below is always compiled, so
                // UniqueScript must hold valid code.
                if (!string.IsNullOrEmpty(_prjMethod.CheckScript))
                {
                    var checkScript = CSharpScript.Create<object>(_prjMethod.CheckScript, ScriptOptions.Default.AddReferences(references), globalsType: _instance.GetType());
                    checkScript.Compile();
                    _checkScriptRunner = checkScript.CreateDelegate();
                }

                var uniqueScript = CSharpScript.Create<object>(_prjMethod.UniqueScript, ScriptOptions.Default.AddReferences(references), globalsType: _instance.GetType());

                uniqueScript.Compile();
                _uniqueScriptRunner = uniqueScript.CreateDelegate();

            }
            else
            {
                // These assemblies back the C# dynamic binder, which scripts need to reach members
                // of the ExpandoObject held in item.
                var metadataReferences = new List<MetadataReference>
                {
                    MetadataReference.CreateFromFile(typeof(Microsoft.CSharp.RuntimeBinder.RuntimeBinderException).GetTypeInfo().Assembly
                        .Location),
                    MetadataReference.CreateFromFile(typeof(System.Runtime.CompilerServices.DynamicAttribute).GetTypeInfo().Assembly
                        .Location)
                };

                if (!string.IsNullOrEmpty(_prjMethod.CheckScript))
                {
                    var checkScript = CSharpScript.Create(_prjMethod.CheckScript, ScriptOptions.Default.AddReferences(metadataReferences), globalsType: typeof(Global));
                    checkScript.Compile();
                    _checkScriptRunner = checkScript.CreateDelegate();
                }
                var uniqueScript = CSharpScript.Create(_prjMethod.UniqueScript, ScriptOptions.Default.AddReferences(metadataReferences), globalsType: typeof(Global));

                uniqueScript.Compile();
                _uniqueScriptRunner = uniqueScript.CreateDelegate();
            }
        }

        /// <summary>
        /// Returns the unique id and, when a check script exists, the check value, otherwise an
        /// empty string. Both results go through ToString, so a script that returns null throws a
        /// NullReferenceException.
        /// </summary>
        private async Task<(string uniqueValue, string checkValue)> RunScript(object item)
        {
            var uniqueValue = "";
            var checkValue = "";
            if (_isTyped)
            {
                // Writes the record into the shared Globals<T> instance, so overlapping calls
                // would overwrite each other's item; WriteToCheckList awaits each call before the
                // next one.
                _fieldInfo.SetValue(_instance, item);

                uniqueValue = (await _uniqueScriptRunner.Invoke(_instance)).ToString();
                if (!string.IsNullOrEmpty(_prjMethod.CheckScript))
                {
                    checkValue = (await _checkScriptRunner.Invoke(_instance)).ToString();
                }
            }
            else
            {
                _global.item = item.ToExpandoObject();
                uniqueValue = (await _uniqueScriptRunner.Invoke(_global)).ToString();
                if (!string.IsNullOrEmpty(_prjMethod.CheckScript))
                {
                    checkValue = (await _checkScriptRunner.Invoke(_global)).ToString();
                }
            }

            return (uniqueValue, checkValue);
        }
        #endregion
    }
}
