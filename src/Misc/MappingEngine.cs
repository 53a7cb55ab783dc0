/*
 * Runs mappings that are stored as mapping and field records. It turns them into C# script text,
 * compiles that text with Roslyn scripting and runs the compiled delegates over a source list to
 * fill a target list. MapAndFill finds the root mapping, loads the whole tree for its method and
 * runs the root script. It then walks the child nodes of each mapped row by target property name,
 * dispatching to list, object or template scripts; list children recurse through MapAndFillChild.
 * Compiled delegates live in a static cache keyed by mapping ID, so InvalidateScriptCache must run
 * after a mapping changes. One error collector travels through every call, and any recorded error
 * makes MapAndFill throw at the end.
 */
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Linq.Expressions;
using LorlaNor.Core;
using LorlaNor.Core.Helper;
using EntityModel.Internal;

namespace LorlaNor.Services.Misc
{
    public class MappingEngine : IMappingEngine
    {
        private readonly IQueryRepository<ProjectMapping> _ProjectMappingDatabase;
        private readonly IQueryRepository<ProjectMappingField> _ProjectMappingFieldDatabase;
        /// <summary>
        /// Holds the text of every script compiled during the current MapAndFill run, including
        /// those of nested children. It is cleared only at the start of MapAndFill, and its
        /// contents are joined into each error report. A script served from the cache is not added,
        /// so reports for cached mappings carry no script text.
        /// </summary>
        private readonly List<string> _generatedScripts = [];

        public MappingEngine(IQueryRepository<ProjectMapping> ProjectMappingDatabase, IQueryRepository<ProjectMappingField> ProjectMappingFieldDatabase)
        {
            _ProjectMappingDatabase = ProjectMappingDatabase;
            _ProjectMappingFieldDatabase = ProjectMappingFieldDatabase;
        }

        /// <summary>
        /// Belirli bir ProjectMappingID'ye ait tüm derlenmiş script'leri cache'den temizler.
        /// Mapping/field değiştiğinde bu metot çağrılmalı, aksi halde eski script kullanılır.
        /// </summary>
        public static void InvalidateScriptCache(int projectMappingID)
        {
            // Matches every key form built in this class for the given ID: root and list-child
            // keys start with "id_", and object and template keys are "obj_id" and "tmpl_id". For
            // ID 5 this removes "5_Order_OrderDto_alias" and "obj_5" but not
            // "15_Order_OrderDto_alias", because that key does not start with "5_". The reflection
            // cache is left alone because its entries depend only on types.
            var keysToRemove = _scriptCache.Keys
                .Where(k => k.StartsWith($"{projectMappingID}_") ||
                            k == $"obj_{projectMappingID}" ||
                            k.StartsWith($"obj_{projectMappingID}_") ||
                            k == $"tmpl_{projectMappingID}" ||
                            k.StartsWith($"tmpl_{projectMappingID}_"))
                .ToList();
            // The keys are first copied into a list so that removal does not run while the key
            // view is being enumerated; TryRemove tolerates a key that another thread already
            // removed.
            foreach (var key in keysToRemove)
                _scriptCache.TryRemove(key, out _);
        }

        /// <summary>
        /// Fills and returns the target list from the source list using the mapping whose
        /// Description matches exactly. When no mapping is found, the target is returned unchanged
        /// and may be null. Otherwise a MappingException is thrown if any error was collected, even
        /// after the target was partly filled.
        /// </summary>
        public async Task<TargetModelType> MapAndFill<TSourceModelType, TargetModelType>(string descriptonParameter, TSourceModelType source, TargetModelType target)
        {
            // Starts a fresh script log for this run, so error reports list only the scripts
            // compiled since this call began.
            _generatedScripts.Clear();
            // The single collector for the whole tree; child calls add to it and read its
            // failed-mapping marks.
            var collector = new MappingErrorCollector();

            var sourceModelType = typeof(TSourceModelType);
            var targetModelType = typeof(TargetModelType);

            // A list type resolves to its element's full name, so List<Shop.Order> gives
            // "Shop.Order". Any type whose full name contains "Dictionary" resolves to the literal
            // "Dictionary". The result is used for a substring match below, not an equality match.
            var sourceModel = sourceModelType.FullName!.Contains("Dictionary") ? "Dictionary" : sourceModelType.GetGenericArguments()[0].FullName.ToString();
            var targetModel = targetModelType.FullName!.Contains("Dictionary") ? "Dictionary" : targetModelType.GetGenericArguments()[0].FullName.ToString();

            // SourceModel and TargetModel only need to contain the resolved names, while
            // Description must be equal. When several records match, the first one the repository
            // returns wins.
            var mapping = (await _ProjectMappingDatabase
                .GetFilter(q => q.SourceModel.Contains(sourceModel) && q.TargetModel.Contains(targetModel) && q.Description == descriptonParameter))
                .FirstOrDefault();

            // Returns before any script work, so a null target stays null on this path.
            if (mapping is null)
                return target;

            var tree = await BuildMappingTree(mapping);

            // The runtime source type must have exactly one generic argument. A null source, a
            // non-generic list or a two-argument dictionary makes Single or GetType throw here,
            // outside the try block.
            var sourceModelSingleType = source.GetType().GetGenericArguments().Single();
            var targetModelSingleType = typeof(TargetModelType).GetGenericArguments().Single();

            var sourceAlias = tree.Mapping.SourceAlias ?? "item";
            var targetAlias = tree.Mapping.TargetAlias ?? "target";
            var sourceListVar = sourceAlias + "List";
            var targetListVar = targetAlias + "List";

            // Gives the script a list to index and append to. The script returns this same list
            // instance.
            target ??= Activator.CreateInstance<TargetModelType>();

            // Uses simple type names without namespaces. For mapping 12 from Order to OrderDto the
            // key is "12_Order_OrderDto_alias".
            var fullCacheKey = $"{tree.Mapping.ProjectMappingID}_{sourceModelSingleType.Name}_{targetModelSingleType.Name}_alias";

            // Globals exposes items and targets to the script by name, and the script fills its
            // _mapped list with (row, target) pairs.
            var globals = new Globals<TSourceModelType, TargetModelType>
            {
                items = source,
                targets = target
            };

            try
            {
                // The script text is built only on a cache miss, so later runs skip text
                // generation and compilation.
                if (!_scriptCache.TryGetValue(fullCacheKey, out var scriptRunner))
                {
                    var sb = new StringBuilder();

                    sb.AppendLine($"for (int _i = 0; _i < {sourceListVar}.Count; _i++)");
                    sb.AppendLine("{");
                    sb.AppendLine($"    var {sourceAlias} = {sourceListVar}[_i];");

                    // The condition is pasted in as a raw C# expression over the source alias. A
                    // false result skips the row, which then gets no target and no _mapped entry.
                    if (!string.IsNullOrEmpty(tree.Mapping.Condition))
                    {
                        sb.AppendLine($"    if (!({tree.Mapping.Condition})) continue;");
                        sb.AppendLine();
                    }

                    // Reuses the existing target at the same index when there is one, so repeated
                    // runs update elements in place instead of duplicating them.
                    sb.AppendLine($"    var {targetAlias} = _i < {targetListVar}.Count ? {targetListVar}[_i] : new {targetModelSingleType.Name}();");
                    sb.AppendLine();
                    // Each field becomes one assignment to the target alias inside the loop body.
                    AppendFieldAssignments(sb, tree.Fields, targetAlias, "    ");

                    sb.AppendLine();
                    // Appends only targets that were created in this iteration.
                    sb.AppendLine($"    if (_i >= {targetListVar}.Count) {targetListVar}.Add({targetAlias});");
                    // Records the source row index for each target. ProcessChildMappings needs
                    // this to pair a target with its own source row when the condition skipped
                    // earlier rows.
                    sb.AppendLine($"    _mapped.Add((_i, {targetAlias}));");
                    sb.AppendLine("}");
                    sb.AppendLine($"return {targetListVar};");

                    // The aliases are bound to the script globals before the loop. With the
                    // default aliases this gives "var itemList = items;" and "var targetList =
                    // targets;". The namespace usings let formulas name model types unqualified.
                    var scriptCode = $@"
using {targetModelSingleType.Namespace};
using {sourceModelSingleType.Namespace};
using static LorlaNor.Core.Mapping.MappingExtensions;
using System.Collections.Generic;
using System.Linq;

var {sourceListVar} = items;
var {targetListVar} = targets;

{sb}";

                    // Logged before compilation, so a compile error report includes the faulty
                    // script.
                    _generatedScripts.Add(scriptCode);

                    // The model assemblies are added so the script can see the source and target
                    // element types. The dynamic-binder and Json.NET assemblies are also made
                    // available to formulas.
                    var references = new List<Assembly>
                    {
                        Assembly.GetExecutingAssembly(),
                        typeof(Microsoft.CSharp.RuntimeBinder.RuntimeBinderException).Assembly,
                        typeof(System.Runtime.CompilerServices.DynamicAttribute).GetTypeInfo().Assembly,
                        typeof(Newtonsoft.Json.JsonConvert).Assembly,
                        typeof(List<>).Assembly,
                        targetModelSingleType.Assembly,
                        sourceModelSingleType.Assembly
                    };

                    // If the factory throws, nothing is stored, so a broken script is compiled
                    // again on the next call. Two concurrent misses may both compile, but only one
                    // delegate is kept.
                    scriptRunner = _scriptCache.GetOrAdd(fullCacheKey, key =>
                    {
                        var script = CSharpScript.Create(scriptCode, ScriptOptions.Default.AddReferences(references), typeof(Globals<TSourceModelType, TargetModelType>));
                        script.Compile();
                        return script.CreateDelegate();
                    });
                }

                // The script returns targetList, which is the same list passed in as targets, now
                // filled.
                var result = await scriptRunner.Invoke(globals);
                target = (TargetModelType)result;
            }
            catch (Exception ex)
            {
                // Only compile errors mark the mapping failed, which stops its children and later
                // calls from running it. Runtime errors in a formula are recorded but do not block
                // later work.
                var isCompile = ex is Microsoft.CodeAnalysis.Scripting.CompilationErrorException;
                if (isCompile) collector.MarkFailed(tree.Mapping.ProjectMappingID);
                collector.Add(tree.Mapping.ProjectMappingID, tree.Mapping.Description, null,
                    "Root MapAndFill: " + ex.Message, string.Join("\n\n--- Script ---\n", _generatedScripts), isCompile, null);
            }

            // Children still run after a runtime error, using whatever rows were added to _mapped
            // before the failure.
            if (tree.Children.Any() && !collector.IsFailed(tree.Mapping.ProjectMappingID))
                await this.ProcessChildMappings(tree.Mapping, tree.Children, source, target, globals._mapped, collector);

            // Any recorded error, including non-fatal ones, is turned into an exception once all
            // work is done.
            if (collector.HasErrors)
                throw new MappingException(collector);

            return target;
        }

        /// <summary>
        /// Builds the node tree for the root mapping from two queries: all mappings of the same
        /// ProjectMethodID, and all of their fields. Nodes are then linked in memory through
        /// ParentMappingID.
        /// </summary>
        private async Task<MappingNode> BuildMappingTree(ProjectMapping rootMapping)
        {
            // Tüm mapping'leri bir kerede çek (N+1 önle)
            var allMappings = await _ProjectMappingDatabase.GetFilter(q => q.ProjectMethodID == rootMapping.ProjectMethodID);
            var allMappingIds = allMappings.Select(m => m.ProjectMappingID).ToList();
            // One query for the fields of every loaded mapping, instead of one query per node.
            var allFields = await _ProjectMappingFieldDatabase.GetFilter(q => allMappingIds.Contains(q.ProjectMappingID));

            var fieldsLookup = allFields.GroupBy(f => f.ProjectMappingID).ToDictionary(g => g.Key, g => g.ToList());
            // Groups the mappings that have a parent by that parent's ID. Top-level mappings other
            // than the root are loaded but never reached from the root.
            var childrenLookup = allMappings.Where(m => m.ParentMappingID.HasValue).GroupBy(m => m.ParentMappingID!.Value).ToDictionary(g => g.Key, g => g.ToList());

            // Recurses through childrenLookup. A mapping with no fields or no children gets empty
            // lists, so callers never see null.
            MappingNode BuildNode(ProjectMapping mapping)
            {
                fieldsLookup.TryGetValue(mapping.ProjectMappingID, out var fields);
                childrenLookup.TryGetValue(mapping.ProjectMappingID, out var children);

                return new MappingNode
                {
                    Mapping = mapping,
                    Fields = fields ?? new List<ProjectMappingField>(),
                    Children = (children ?? new List<ProjectMapping>())
                        .Select(BuildNode)
                        .ToList()
                };
            }

            return BuildNode(rootMapping);
        }

        /// <summary>
        /// Same loop script as MapAndFill but for a child list, with the parent source item passed
        /// as extra and exposed under the parent's alias. Errors are recorded and the target
        /// returned, so failures stay inside this node and its subtree.
        /// </summary>
        private async Task<TargetModelType> MapAndFillChild<TSourceModelType, TargetModelType, TExtraModelType>(MappingNode node, List<MappingNode>? siblingNodes, TSourceModelType source, TargetModelType target, TExtraModelType extra, string? parentAlias, MappingErrorCollector collector, int rowIndex)
        {
            // Skips a mapping whose script already failed to compile, so one bad script is not
            // retried for every parent row.
            if (collector.IsFailed(node.Mapping.ProjectMappingID))
                return target;
            var extraModelType = typeof(TExtraModelType);
            var sourceModelSingleType = source.GetType().GetGenericArguments().Single();
            var targetModelSingleType = typeof(TargetModelType).GetGenericArguments().Single();

            var sourceAlias = node.Mapping.SourceAlias ?? "item";
            var targetAlias = node.Mapping.TargetAlias ?? "target";
            var sourceListVar = sourceAlias + "List";
            var targetListVar = targetAlias + "List";

            // parentAlias kullan, default "parent" olarak
            var parentVar = parentAlias ?? "parent";

            target ??= Activator.CreateInstance<TargetModelType>();

            // Adds the parent item's type name, so the same child mapping under different parent
            // types compiles separately. The key still starts with "id_", so InvalidateScriptCache
            // removes it.
            var fullCacheKey = $"{node.Mapping.ProjectMappingID}_{sourceModelSingleType.Name}_{targetModelSingleType.Name}_{extraModelType.Name}_alias_extra";

            // The three-argument Globals adds the extra field that carries the parent source item.
            var globals = new Globals<TSourceModelType, TargetModelType, TExtraModelType>
            {
                items = source,
                targets = target,
                extra = extra
            };

            try
            {
                if (!_scriptCache.TryGetValue(fullCacheKey, out var scriptRunner))
                {
                    var sb = new StringBuilder();

                    // Kardeş node'lardaki SourceAlias değerlerinden parent'ın child property'lerini declare et
                    if (!string.IsNullOrEmpty(parentAlias) && siblingNodes != null && siblingNodes.Any())
                    {
                        // Lets this node's formulas refer to the parent's other child collections
                        // through their aliases. The node's own alias is excluded because its name
                        // is already declared by the list header and the loop variable.
                        var siblingMappings = siblingNodes.Select(n => n.Mapping).ToList();
                        var nestedDeclarations = GenerateNestedVariableDeclarations(parentVar, siblingMappings, sourceAlias, collector, node.Mapping.ProjectMappingID);
                        if (!string.IsNullOrEmpty(nestedDeclarations))
                        {
                            // These lines follow the header in the final script, so they can read
                            // the parent variable declared there.
                            sb.AppendLine(nestedDeclarations);
                            sb.AppendLine();
                        }
                    }

                    sb.AppendLine($"for (int _i = 0; _i < {sourceListVar}.Count; _i++)");
                    sb.AppendLine("{");
                    sb.AppendLine($"    var {sourceAlias} = {sourceListVar}[_i];");

                    if (!string.IsNullOrEmpty(node.Mapping.Condition))
                    {
                        sb.AppendLine($"    if (!({node.Mapping.Condition})) continue;");
                        sb.AppendLine();
                    }

                    // Same reuse-or-create rule as the root loop, applied to the child list.
                    sb.AppendLine($"    var {targetAlias} = _i < {targetListVar}.Count ? {targetListVar}[_i] : new {targetModelSingleType.Name}();");
                    sb.AppendLine();
                    AppendFieldAssignments(sb, node.Fields, targetAlias, "    ");

                    sb.AppendLine();
                    sb.AppendLine($"    if (_i >= {targetListVar}.Count) {targetListVar}.Add({targetAlias});");
                    sb.AppendLine($"    _mapped.Add((_i, {targetAlias}));");
                    sb.AppendLine("}");
                    sb.AppendLine($"return {targetListVar};");

                    // The parent alias defaults to "parent" when the parent mapping has no
                    // SourceAlias. In that case no sibling declarations are generated.
                    var scriptCode = $@"
using {targetModelSingleType.Namespace};
using {sourceModelSingleType.Namespace};
using {extraModelType.Namespace};
using static LorlaNor.Core.Mapping.MappingExtensions;
using System.Collections.Generic;
using System.Linq;

var {sourceListVar} = items;
var {targetListVar} = targets;
var {parentVar} = extra;

{sb}";

                    _generatedScripts.Add(scriptCode);

                    var references = new List<Assembly>
                    {
                        Assembly.GetExecutingAssembly(),
                        typeof(Microsoft.CSharp.RuntimeBinder.RuntimeBinderException).Assembly,
                        typeof(System.Runtime.CompilerServices.DynamicAttribute).GetTypeInfo().Assembly,
                        typeof(Newtonsoft.Json.JsonConvert).Assembly,
                        typeof(List<>).Assembly,
                        targetModelSingleType.Assembly,
                        sourceModelSingleType.Assembly,
                        extraModelType.Assembly,
                    };

                    scriptRunner = _scriptCache.GetOrAdd(fullCacheKey, key =>
                    {
                        var script = CSharpScript.Create(scriptCode, ScriptOptions.Default.AddReferences(references),
                            typeof(Globals<TSourceModelType, TargetModelType, TExtraModelType>));
                        script.Compile();
                        return script.CreateDelegate();
                    });
                }

                var result = await scriptRunner.Invoke(globals);
                target = (TargetModelType)result;
            }
            catch (Exception ex)
            {
                // Returns without running this node's children. ProcessListMapping still writes
                // the returned list back to the property.
                var isCompile = ex is Microsoft.CodeAnalysis.Scripting.CompilationErrorException;
                if (isCompile) collector.MarkFailed(node.Mapping.ProjectMappingID);
                collector.Add(node.Mapping.ProjectMappingID, node.Mapping.Description, null,
                    "MapAndFillChild: " + ex.Message, string.Join("\n\n--- Script ---\n", _generatedScripts), isCompile, rowIndex);
                return target;
            }

            // Recurses into this node's own children, using the rows this script recorded in
            // _mapped.
            if (node.Children.Any())
                await this.ProcessChildMappings(node.Mapping, node.Children, source, target, globals._mapped, collector);

            return target;
        }

        /// <summary>
        /// Produces declarations such as "var contentList = item?.Contents;" for each sibling, so
        /// formulas can use the parent's other child data. The null-conditional access leaves the
        /// variable null when the parent item is null.
        /// </summary>
        private string GenerateNestedVariableDeclarations(
            string parentVarName,
            List<ProjectMapping> childMappings,
            string excludeCurrentAlias,
            MappingErrorCollector collector,
            int nodeId)
        {
            try
            {
                // No siblings means no declarations, and the caller then adds nothing to the
                // script.
                if (childMappings == null || !childMappings.Any())
                    return string.Empty;

                var sb = new StringBuilder();

                foreach (var child in childMappings)
                {
                    // A sibling without SourceAlias has no name to declare under, so it is
                    // skipped.
                    var childAlias = child.SourceAlias;
                    if (string.IsNullOrEmpty(childAlias))
                        continue;

                    // Skip if this is the current being mapped
                    if (!string.IsNullOrEmpty(excludeCurrentAlias) && childAlias == excludeCurrentAlias)
                        continue;

                    // Get the source field name (e.g., "Contents")
                    var sourceFieldName = child.SourceFieldName;
                    // Without SourceFieldName there is no parent property to read, so the sibling
                    // is skipped.
                    if (string.IsNullOrEmpty(sourceFieldName))
                        continue;

                    // Determine declaration based on mappingMode
                    var mode = child.MappingMode ?? "List";

                    // Only list and object siblings get declarations. Template siblings and any
                    // other mode produce nothing.
                    if (mode.ToLower() == "list")
                    {
                        // Declare for List mode: var childAliasList = parent.childFieldName;
                        if (!string.IsNullOrEmpty(childAlias))
                            sb.AppendLine($"var {childAlias}List = {parentVarName}?.{sourceFieldName};");
                    }
                    else if (mode.ToLower() == "object")
                    {
                        // Declare for Object mode: var childAlias = parent.childFieldName;
                        if (!string.IsNullOrEmpty(childAlias))
                            sb.AppendLine($"var {childAlias} = {parentVarName}?.{sourceFieldName};");
                    }
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Recorded without a script or row index. An empty string is returned, so the node
                // is still compiled, just without the sibling variables.
                collector?.Add(nodeId, null, null,
                    "GenerateNestedVariableDeclarations: " + ex.Message + " (nested kaynak değişken bildirimleri üretilemedi; ilgili node derleme hatası verebilir)",
                    null, false, null, true);
                return string.Empty;
            }
        }

        /// <summary>
        /// MappingType=Constant olan formülleri tip-güvenli C# literal'ına çevirir.
        /// Sayısal değerler int/decimal olarak, "null" ve bool değerleri literal olarak üretilir;
        /// diğerleri string literal olarak sarılır. LLM'in yanlışlıkla string üretse bile
        /// derleme hatasını önlemek için bu normalizasyon zorunludur.
        /// </summary>
        private static string ConstantValueExpression(string formule)
        {
            // The comparisons are case-sensitive, so "True" or "NULL" end up as string literals.
            if (formule == "null")
                return "null";
            if (formule == "true" || formule == "false")
                return formule;
            // No whitespace or thousands separators are allowed. "42" and "-3" stay integers,
            // while " 42" and "1,000" fall through to a string literal.
            if (int.TryParse(formule, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var intValue))
                return intValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Catches values that fail as int, such as "3.50", which becomes "3.50m", or
            // "2147483648", which becomes "2147483648m". Decimal formatting keeps the written
            // scale.
            if (decimal.TryParse(formule, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var decimalValue))
                return decimalValue.ToString(System.Globalization.CultureInfo.InvariantCulture) + "m";
            // Escapes backslashes first so the escapes added after them are not doubled. The input
            // a"b becomes "a\"b".
            return "\"" + formule.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
        }

        /// <summary>
        /// Writes one assignment per field in list order. TargetField "Total" with Formule
        /// "item.Price * item.Qty" gives "target.Total = item.Price * item.Qty;". Non-constant
        /// formulas are inserted verbatim as C# expressions.
        /// </summary>
        private void AppendFieldAssignments(StringBuilder sb, List<ProjectMappingField> fields, string targetAlias, string indent = "")
        {
            foreach (var field in fields)
            {
                // Fields with blank formulas produce no line, so the target property keeps its
                // existing or default value.
                if (string.IsNullOrWhiteSpace(field.Formule)) continue;
                // MappingType 3 is marked as constant in the code. Such formulas go through
                // ConstantValueExpression, and every other type is treated as an expression.
                if (field.MappingType == 3) // Constant
                    sb.AppendLine($"{indent}{targetAlias}.{field.TargetField} = {ConstantValueExpression(field.Formule!)};");
                else
                    sb.AppendLine($"{indent}{targetAlias}.{field.TargetField} = {field.Formule};");
            }
        }

        /// <summary>
        /// Runs a parent's child nodes once for each target the parent script produced, pairing it
        /// with its source row. Both source and target must be non-generic-IList lists with a
        /// generic element type, or nothing happens.
        /// </summary>
        private async Task ProcessChildMappings<TSource, TTarget>(ProjectMapping parentMapping, List<MappingNode> childNodes,
            TSource source, TTarget target, List<(int Row, object Target)> mapped, MappingErrorCollector collector)
        {
            // A source or target that does not implement IList, such as a dictionary, ends child
            // processing silently.
            var sourceList = source as IList;
            var targetList = target as IList;
            if (sourceList == null || targetList == null) return;

            // The element type of the target list is the type whose properties receive child
            // mappings.
            var targetType = target.GetType().GetGenericArguments().FirstOrDefault();
            if (targetType == null) return;

            if (!childNodes.Any()) return;

            // Her hedef, script'te kendisinin eşlendiği kaynak satırla eşleşir (Condition'ın atladığı satırlar hedefsizdir)
            foreach (var (i, targetItem) in mapped)
            {
                // The row index i points into the original source list. With a condition that
                // skipped row 0, the first pair may be (1, target), so sourceList[1] is used.
                await this.ProcessChildMappingsForItem(parentMapping, childNodes, sourceList[i], targetItem, targetType, collector, i);
            }
        }

        /// <summary>
        /// Fills one target object's child properties from one source object. Each public property
        /// of the target type is matched to a child node by ParentFieldName.
        /// </summary>
        private async Task ProcessChildMappingsForItem(ProjectMapping parentMapping, List<MappingNode> childNodes,
            object sourceItem, object targetItem, Type targetType, MappingErrorCollector collector, int rowIndex)
        {
            // Children whose ParentFieldName matches no property of the target type never run.
            var targetProperties = targetType.GetProperties();

            foreach (var targetProperty in targetProperties)
            {
                try
                {
                    // The comparison is case-sensitive. If several children share a
                    // ParentFieldName, only the first one is used.
                    var childNode = childNodes.FirstOrDefault(n =>
                        n.Mapping.ParentFieldName == targetProperty.Name);

                    if (childNode == null)
                        continue;

                    var mode = childNode.Mapping.MappingMode ?? "List";

                    // The mode is matched case-insensitively, and a missing mode counts as list.
                    switch (mode.ToLower())
                    {
                        case "list":
                            await ProcessListMapping(parentMapping, childNode, childNodes, sourceItem, targetItem, targetProperty, collector, rowIndex);
                            break;
                        case "object":
                            await ProcessObjectMapping(parentMapping, childNode, sourceItem, targetItem, targetProperty, collector, rowIndex);
                            break;
                        case "template":
                            await ProcessTemplateMapping(parentMapping, childNode, sourceItem, targetItem, targetProperty, collector, rowIndex);
                            break;
                        // Any unknown mode falls back to list processing.
                        default:
                            await ProcessListMapping(parentMapping, childNode, childNodes, sourceItem, targetItem, targetProperty, collector, rowIndex);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Catching per property lets the remaining properties still be mapped after
                    // one fails.
                    collector.Add(parentMapping.ProjectMappingID, parentMapping.Description, targetProperty.Name,
                        "Beklenmeyen hata (alt eşleme işleme): " + ex.Message,
                        string.Join("\n\n--- Script ---\n", _generatedScripts), ex is Microsoft.CodeAnalysis.Scripting.CompilationErrorException, rowIndex);
                }
            }
        }

        /// <summary>
        /// Maps a child collection on the source item into the matching list property on the target
        /// item. It does this by calling MapAndFillChild through reflection, closed over the
        /// runtime types.
        /// </summary>
        private async Task ProcessListMapping(ProjectMapping parentMapping, MappingNode childNode, List<MappingNode> allSiblingNodes,
            object sourceItem, object targetItem, PropertyInfo targetProperty, MappingErrorCollector collector, int rowIndex)
        {
            if (collector.IsFailed(childNode.Mapping.ProjectMappingID))
                return;

            // SourceFieldName takes priority. Without it, the source and target properties are
            // assumed to share a name.
            var sourcePropertyName = childNode.Mapping.SourceFieldName ?? childNode.Mapping.ParentFieldName;
            var sourceProperty = sourceItem.GetType().GetProperty(sourcePropertyName);
            if (sourceProperty == null)
                return;

            var sourceValue = sourceProperty.GetValue(sourceItem);
            if (sourceValue == null)
                return;

            var sourceValueType = sourceValue.GetType();
            // The source collection must be a generic type, because its runtime type becomes the
            // TSourceModelType that MapAndFillChild reads its element type from.
            if (!sourceValueType.IsGenericType)
                return;

            var targetListType = targetProperty.PropertyType.GetGenericArguments().FirstOrDefault();
            if (targetListType == null)
                return;

            // A null target list is replaced with an empty List of the target element type, so the
            // child script has something to append to.
            var targetValue = targetProperty.GetValue(targetItem);
            if (targetValue == null)
            {
                targetValue = Activator.CreateInstance(typeof(List<>).MakeGenericType(targetListType));
                targetProperty.SetValue(targetItem, targetValue);
            }

            // Closed generic methods are cached per combination of source collection type, target
            // property type and parent item type.
            var methodKey = $"MapAndFillChild_{sourceValueType.FullName}_{targetProperty.PropertyType.FullName}_{sourceItem.GetType().FullName}";
            var genericMethod = _reflectionCache.GetOrAdd(methodKey, _ =>
            {
                // The parent item's runtime type becomes TExtraModelType, so the child script's
                // parent variable is strongly typed.
                var method = typeof(MappingEngine).GetMethod(nameof(MappingEngine.MapAndFillChild), BindingFlags.NonPublic | BindingFlags.Instance);
                // extra parametre kardeş node'lardaki alias'ları declare etmek için kullanılıyor
                return method.MakeGenericMethod(sourceValueType, targetProperty.PropertyType, sourceItem.GetType());
            });

            try
            {
                // The parent's SourceAlias is passed on, so the child script declares the parent
                // item under the same name the parent script used.
                var resultTask = (Task)genericMethod.Invoke(this, [childNode, allSiblingNodes, sourceValue, targetValue, sourceItem, parentMapping.SourceAlias, collector, rowIndex])!;
                await resultTask.ConfigureAwait(false);

                // The Task is closed over the target type, so its result is read by reflection. It
                // is written back even when MapAndFillChild hit an error and returned the list
                // unchanged.
                var resultProperty = resultTask.GetType().GetProperty("Result");
                if (resultProperty != null)
                {
                    var result = resultProperty.GetValue(resultTask);
                    targetProperty.SetValue(targetItem, result);
                }
            }
            catch (Exception ex)
            {
                // Unwraps a wrapping exception, such as one raised by the reflective Invoke, so
                // the compile-error check sees the real error.
                var inner = ex.InnerException ?? ex;
                var isCompile = inner is Microsoft.CodeAnalysis.Scripting.CompilationErrorException;
                if (isCompile) collector.MarkFailed(childNode.Mapping.ProjectMappingID);
                collector.Add(childNode.Mapping.ProjectMappingID, childNode.Mapping.Description, targetProperty.Name,
                    "ProcessListMapping: " + inner.Message, string.Join("\n\n--- Script ---\n", _generatedScripts), isCompile, rowIndex);
            }
        }

        /// <summary>
        /// Maps a single child object through a script that receives the parent source item and the
        /// current property value. If the script returns an object, it is stored in the property
        /// and the node's children are mapped into it.
        /// </summary>
        private async Task ProcessObjectMapping(ProjectMapping parentMapping, MappingNode childNode,
            object sourceItem, object targetItem, PropertyInfo targetProperty, MappingErrorCollector collector, int rowIndex)
        {
            if (collector.IsFailed(childNode.Mapping.ProjectMappingID))
                return;

            var sourcePropertyName = childNode.Mapping.SourceFieldName ?? childNode.Mapping.ParentFieldName;
            var sourceProperty = sourceItem.GetType().GetProperty(sourcePropertyName);
            if (sourceProperty == null) return;

            var sourceValue = sourceProperty.GetValue(sourceItem);
            if (sourceValue == null) return;

            // parentMapping'ten SourceAlias al (default "item")
            var parentAlias = parentMapping.SourceAlias ?? "item";
            // childNode'dan SourceAlias al (default "child")
            var childAlias = childNode.Mapping.SourceAlias ?? "child";
            // The child alias defaults to "child" and the target alias to "target". Both are
            // variable names inside the generated script.
            var targetAlias = childNode.Mapping.TargetAlias ?? "target";

            // Keyed only by mapping ID, so the first compiled script serves every later source and
            // target type under this ID until invalidated.
            var cacheKey = $"obj_{childNode.Mapping.ProjectMappingID}";

            var sourceRuntimeType = sourceItem.GetType();
            var existingTarget = targetProperty.GetValue(targetItem);

            // Dynamically create the Globals type to support both 'items' and 'targets'
            var globalsType = typeof(Globals<,>).MakeGenericType(sourceRuntimeType, targetProperty.PropertyType);
            // Globals is built by reflection because the item and property types are known only at
            // runtime.
            var globals = Activator.CreateInstance(globalsType);
            globalsType.GetField("items")!.SetValue(globals, sourceItem);
            // Passing the current value lets the script update an existing object instead of
            // always creating a new one.
            globalsType.GetField("targets")!.SetValue(globals, existingTarget);

            try
            {
                if (!_scriptCache.TryGetValue(cacheKey, out var runner))
                {
                    var sb = new StringBuilder();

                    if (!string.IsNullOrEmpty(childNode.Mapping.Condition))
                    {
                        // A false condition returns null, so the property keeps its current value
                        // and the children are skipped.
                        sb.AppendLine($"if (!({childNode.Mapping.Condition})) return null;");
                        sb.AppendLine();
                    }

                    // Alias'lar scriptte kullanılıyor
                    sb.AppendLine($"var {targetAlias} = targets ?? new {targetProperty.PropertyType.Name}();");
                    sb.AppendLine();
                    // No indent here, since the object script has no loop.
                    AppendFieldAssignments(sb, childNode.Fields, targetAlias);
                    sb.AppendLine();
                    sb.AppendLine($"return {targetAlias};");

                    // Alias'lar declare ediliyor
                    var scriptCode = $@"
using {sourceRuntimeType.Namespace};
using {targetProperty.PropertyType.Namespace};
using static LorlaNor.Core.Mapping.MappingExtensions;

var {parentAlias} = items;
var {childAlias} = {parentAlias}.{sourcePropertyName};

{sb}";

                    _generatedScripts.Add(scriptCode);

                    var references = new List<Assembly>
                    {
                        Assembly.GetExecutingAssembly(),
                        typeof(Microsoft.CSharp.RuntimeBinder.RuntimeBinderException).Assembly,
                        typeof(System.Runtime.CompilerServices.DynamicAttribute).GetTypeInfo().Assembly,
                        typeof(Newtonsoft.Json.JsonConvert).Assembly,
                        sourceRuntimeType.Assembly,
                        targetProperty.PropertyType.Assembly
                    };

                    runner = _scriptCache.GetOrAdd(cacheKey, key =>
                    {
                        // The typed Create gives a ScriptRunner of object, which matches the
                        // cache's value type.
                        var script = CSharpScript.Create<object>(scriptCode, ScriptOptions.Default.AddReferences(references), globalsType);
                        script.Compile();
                        return script.CreateDelegate();
                    });
                }

                var result = await runner.Invoke(globals);
                // A null result leaves the target property untouched.
                if (result != null)
                {
                    targetProperty.SetValue(targetItem, result);

                    // The children read from the child's source value and write into the object
                    // the script returned.
                    if (childNode.Children.Any())
                    {
                        // childNode.Mapping ile aktif parent'ın Children'ı kullanılıyor
                        // sourceValue: childAlias'ın runtime değeri (item.childList)
                        // result: scriptin ürettiği target object (target.childObj)
                        await ProcessChildMappingsForItem(childNode.Mapping, childNode.Children,
                            sourceValue, result, targetProperty.PropertyType, collector, rowIndex);
                    }
                }
            }
            catch (Exception ex)
            {
                var isCompile = ex is Microsoft.CodeAnalysis.Scripting.CompilationErrorException;
                if (isCompile) collector.MarkFailed(childNode.Mapping.ProjectMappingID);
                collector.Add(childNode.Mapping.ProjectMappingID, childNode.Mapping.Description, targetProperty.Name,
                    "ProcessObjectMapping: " + ex.Message, string.Join("\n\n--- Script ---\n", _generatedScripts), isCompile, rowIndex);
            }
        }

        /// <summary>
        /// Builds a fixed list of new target items, one per TemplateIndex group of the child's
        /// fields. It does not read any source collection. The property is replaced with this new
        /// list on each run.
        /// </summary>
        private async Task ProcessTemplateMapping(ProjectMapping parentMapping, MappingNode childNode,
            object sourceItem, object targetItem, PropertyInfo targetProperty, MappingErrorCollector collector, int rowIndex)
        {
            if (collector.IsFailed(childNode.Mapping.ProjectMappingID))
                return;

            // The property must be a generic list type, and its element type is what each template
            // row instantiates.
            var targetListType = targetProperty.PropertyType.GetGenericArguments().FirstOrDefault();
            if (targetListType == null) return;

            // parentMapping'ten SourceAlias al (default "item")
            var parentAlias = parentMapping.SourceAlias ?? "item";
            // childNode'dan TargetAlias al (default "target")
            var targetAlias = childNode.Mapping.TargetAlias ?? "target";
            var targetListVar = targetAlias + "List";

            // Keyed only by mapping ID, and removed by InvalidateScriptCache's "tmpl_" rule.
            var cacheKey = $"tmpl_{childNode.Mapping.ProjectMappingID}";

            var sourceRuntimeType = sourceItem.GetType();

            // The single-argument Globals exposes only the parent source item, under the name
            // item.
            var globalsType = typeof(Globals<>).MakeGenericType(sourceRuntimeType);
            var globals = Activator.CreateInstance(globalsType);
            globalsType.GetField("item")!.SetValue(globals, sourceItem);

            try
            {
                if (!_scriptCache.TryGetValue(cacheKey, out var runner))
                {
                    var sb = new StringBuilder();

                    // Template mode: her satır child node'un alanlarından oluşur, her satırda ayrı item yaratılır
                    // TargetListVar'a her satır için ayrı bir target item eklenir (for döngüsü yok)
                    // Satırlar index sırasına göre iterate ediliyor, her satır ayrı bir target item oluşturuyor
                    var templateRows = childNode.Fields
                        .GroupBy(f => f.TemplateIndex ?? 0)
                        .OrderBy(g => g.Key);

                    // Rows are numbered in order from zero, whatever the TemplateIndex values are.
                    // Indexes 2 and 5 become target0 and target1.
                    var rowIdx = 0;
                    foreach (var row in templateRows)
                    {
                        // Each row gets its own variable so the rows do not overwrite each other.
                        // A row whose formulas are all blank still adds an empty item.
                        var itemVar = $"{targetAlias}{rowIdx}";
                        sb.AppendLine($"var {itemVar} = new {targetListType.Name}();");
                        foreach (var field in row)
                        {
                            if (string.IsNullOrWhiteSpace(field.Formule)) continue;
                            if (field.MappingType == 3) // Constant
                                sb.AppendLine($"{itemVar}.{field.TargetField} = {ConstantValueExpression(field.Formule!)};");
                            else
                                sb.AppendLine($"{itemVar}.{field.TargetField} = {field.Formule};");
                        }
                        // Template node'un Condition'ı varsa her satır için ayrı ayrı değerlendirilir.
                        // targetAlias'taki alan referansları (target.X) satır değişken adına (targetAlias0, targetAlias1, ...) çevrilir.
                        if (!string.IsNullOrEmpty(childNode.Mapping.Condition))
                        {
                            // Rewrites the alias by plain text replacement. "target.Amount > 0"
                            // becomes "target1.Amount > 0" for the second row, so the condition
                            // tests that row's item after its fields are set.
                            var rowCondition = childNode.Mapping.Condition.Replace(targetAlias + ".", itemVar + ".");
                            sb.AppendLine($"if ({rowCondition}) {targetListVar}.Add({itemVar});");
                        }
                        else
                        {
                            sb.AppendLine($"{targetListVar}.Add({itemVar});");
                        }
                        sb.AppendLine();
                        rowIdx++;
                    }
                    // The returned list holds only the rows whose condition passed, in
                    // TemplateIndex order.
                    sb.AppendLine($"return {targetListVar};");

                    // Alias'lar declare ediliyor (parent alias + newly created list)
                    var scriptCode = $@"
using {sourceRuntimeType.Namespace};
using {targetListType.Namespace};
using static LorlaNor.Core.Mapping.MappingExtensions;
using System.Collections.Generic;

{(parentAlias == "item" ? "" : $"var {parentAlias} = item;")}
var {targetListVar} = new List<{targetListType.Name}>();

{sb}";

                    _generatedScripts.Add(scriptCode);

                    var references = new List<Assembly>
                    {
                        Assembly.GetExecutingAssembly(),
                        typeof(Microsoft.CSharp.RuntimeBinder.RuntimeBinderException).Assembly,
                        typeof(System.Runtime.CompilerServices.DynamicAttribute).GetTypeInfo().Assembly,
                        typeof(Newtonsoft.Json.JsonConvert).Assembly,
                        typeof(List<>).Assembly,
                        sourceRuntimeType.Assembly,
                        targetListType.Assembly
                    };

                    runner = _scriptCache.GetOrAdd(cacheKey, key =>
                    {
                        var script = CSharpScript.Create<object>(scriptCode, ScriptOptions.Default.AddReferences(references), globalsType);
                        script.Compile();
                        return script.CreateDelegate();
                    });
                }

                // Each run returns a new list, which replaces any earlier property value.
                var result = await runner.Invoke(globals);
                if (result != null)
                {
                    targetProperty.SetValue(targetItem, result);

                    if (childNode.Children.Any())
                    {
                        // Each generated row is mapped further from the same parent source item,
                        // because template rows have no source element of their own.
                        if (result is IList resultList)
                        {
                            foreach (var resultItem in resultList)
                            {
                                await ProcessChildMappingsForItem(childNode.Mapping, childNode.Children,
                                    sourceItem, resultItem, targetListType, collector, rowIndex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var isCompile = ex is Microsoft.CodeAnalysis.Scripting.CompilationErrorException;
                if (isCompile) collector.MarkFailed(childNode.Mapping.ProjectMappingID);
                collector.Add(childNode.Mapping.ProjectMappingID, childNode.Mapping.Description, targetProperty.Name,
                    "ProcessTemplateMapping: " + ex.Message, string.Join("\n\n--- Script ---\n", _generatedScripts), isCompile, rowIndex);
            }
        }

        /// <summary>
        /// Static, so compiled delegates are shared by all instances for the life of the process.
        /// Entries leave only through InvalidateScriptCache.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ScriptRunner<object>> _scriptCache = new();
        /// <summary>
        /// Holds closed MapAndFillChild methods keyed by type names. These never depend on mapping
        /// records, so they are never invalidated.
        /// </summary>
        private static readonly ConcurrentDictionary<string, MethodInfo> _reflectionCache = new();

        /// <summary>
        /// One mapping with its fields and child nodes, built once per MapAndFill call by
        /// BuildMappingTree.
        /// </summary>
        private class MappingNode
        {
            public ProjectMapping Mapping = null!;
            public List<ProjectMappingField> Fields = [];
            public List<MappingNode> Children = [];
        }
    }
}
