/*
 * Reconciles mapping definitions found in code with the ProjectMapping rows stored for each
 * ProjectMethod. RunAsync first discovers IMappingDefinition types, builds their trees and
 * validates them. It then loads the ProjectMethods that have a SyncType and groups the roots by
 * that SyncType. For each method it matches existing rows to definition nodes through
 * ReconcileNodeAsync, inserting, updating or leaving them as they are. Rows that nothing claimed
 * are deleted child-first. Outside test mode the whole pass runs in one ambient transaction that
 * is committed only when no error of any kind was recorded.
 */
using System.Reflection;
using LorlaNor.Core;
using LorlaNor.Core.Configuration;
using LorlaNor.Core.Enums;
using LorlaNor.Core.Mapping.Orchestration;
using LorlaNor.Core.TypeFinder;
using EntityModel.Internal;
using Mapp = LorlaNor.Core.Mapping.Orchestration;

namespace LorlaNor.Services.Misc;

/// <summary>
/// <see cref="IMappingDefinition"/> tanımlarını koddan okuyup, DataMapping.ProjectMapping ağacını ProjectMethod
/// karşılıklarıyla çakıştırır (reconcile eder):
/// <list type="bullet">
/// <item>Root'taki <see cref="MappingDefinitionNode.SyncType"/> hiçbir ProjectMethod'da yoksa o tanım SKIP edilir;</item>
/// <item>Tanımlı Key DB'deki ProjectMapping satırlarında yoksa INSERT;</item>
/// <item>Tanımlı Key DB'de varsa her alan kodla eşitlenir; hiçbir şey değişmediyse satır güncel sayılır,
/// değiştiyse UPDATE;</item>
/// <item>DB'de tanım ağacında karşılığı olmayan satırlar DELETE edilir; hiç tanımı kalmamış bir metodun
/// satırları yalnızca allowDelete ile silinir.</item>
/// </list>
/// </summary>
public sealed class MappingTreeOrchestrator : IMappingTreeOrchestrator
{
  private readonly ISourceTypeFinder _typeFinder;
  private readonly ApiConfig _config;
  private readonly IQueryRepository<ProjectMethod> _projectMethodDb;
  private readonly IRepository<ProjectMapping> _mappingDb;

  /// <summary>
  /// Stores its dependencies unchanged; the type finder and ApiConfig.SourcePath are used only for
  /// discovery, and the two repositories only inside the pass.
  /// </summary>
  public MappingTreeOrchestrator(
    ISourceTypeFinder typeFinder, ApiConfig config,
    IQueryRepository<ProjectMethod> projectMethodDb, IRepository<ProjectMapping> mappingDb)
  {
    _typeFinder = typeFinder;
    _config = config;
    _projectMethodDb = projectMethodDb;
    _mappingDb = mappingDb;
  }

  /// <summary>
  /// testMode still reads ProjectMethod and ProjectMapping rows and fills the result, but skips
  /// every Add, Update and Delete. allowDelete only governs methods with no definition left.
  /// projectId, when given, limits which methods are loaded.
  /// </summary>
  public async Task<Mapp.MappingOrchestrationResult> RunAsync(
    bool testMode = false, bool allowDelete = false, int? projectId = null)
  {
    var result = new Mapp.MappingOrchestrationResult { TestMode = testMode };
    var roots = new List<MappingDefinitionNode>();

    // --- Definition discovery (only the Types; nothing touched yet) ---
    try
    {
      // The discovery step can fail as a whole, for example on an unreadable SourcePath. It then
      // returns early with only that error, before any repository call.
      var types = _typeFinder.FindClassesOfType(
        typeof(IMappingDefinition), _config.SourcePath, null, "", "").ToList();

      // The same FullName coming from one assembly name is treated as copies of one type and only the
      // first is kept. The same FullName defined in genuinely different assemblies is ambiguous:
      // neither is processed and the conflict is reported.
      var byName = types.GroupBy(t => t.FullName);
      // Example: A.Map coming from assemblies "X" and "X" has one distinct name and is kept once.
      // A.Map coming from "X" and "Y" has two distinct names, so it lands in nameConflicts under
      // its FullName.
      var nameConflicts = byName.Select(g => new
      {
        g.Key,
        DistinctAssemblies = g.Select(t => t.Assembly.GetName().Name).Distinct().ToList()
      }).Where(g => g.DistinctAssemblies.Count > 1).ToDictionary(g => g.Key);
      foreach (var conflict in nameConflicts)
      {
        var msg = $"Tanım adı çakışması: '{conflict.Key}' birden fazla FARKLI assembly'de tanımlı " +
                  $"({string.Join(", ", conflict.Value.DistinctAssemblies)}). Aynı DLL'in kopyası değilse hangisinin kullanılacağı " +
                  "belirsiz olduğundan hiçbiri işlenmedi; sınıf adlarını benzersizleştirin.";
        result.Errors.Add(msg);
        result.ValidationErrors.Add(new Mapp.MappingValidationIssue
        {
          Code = "DEFINITION_NAME_CONFLICT", MappingKey = conflict.Key, Message = msg
        });
      }
      // Every non-conflicting FullName group contributes exactly one Type, its first.
      var definitionTypes = byName.Where(g => !nameConflicts.ContainsKey(g.Key))
                                  .Select(g => g.First()).ToList();
      foreach (var t in definitionTypes)
      {
        try
        {
          // Each definition needs a public parameterless constructor. A failure here, or inside
          // Build, is recorded and the loop continues with the next type. The error still blocks
          // the commit later.
          var instance = (IMappingDefinition)Activator.CreateInstance(t)!;
          var builder = new MappingBuilder();
          instance.Build(builder);
          // A single definition may declare several roots; all of them are pooled, regardless of
          // SyncType.
          roots.AddRange(builder.Roots);
        }
        catch (Exception ex)
        {
          result.Errors.Add($"Tanım '{t.FullName}' Build hatası: {ex.GetBaseException().Message}");
        }
      }
    }
    catch (Exception ex)
    {
      result.Errors.Add($"Tanım keşfi başarısız: {ex.GetBaseException().Message}");
      return result;
    }

    // Only methods with a SyncType can be matched to a definition; optionally limited to one project.
    var methods = (await _projectMethodDb.GetFilter(
      m => m.SyncType != null && (projectId == null || m.ProjectID == projectId))).ToList();

    // A definition applies only when some ProjectMethod carries its SyncType.
    var existingSyncTypes = methods.Select(m => m.SyncType!.Value).ToHashSet();

    foreach (var root in roots)
    {
      // With projectId set, methods of other projects are not loaded. A root whose SyncType only
      // exists there is therefore skipped as well.
      var applies = root.SyncType is not null && existingSyncTypes.Contains(root.SyncType.Value);
      if (!applies)
      {
        // A root without a SyncType is dropped silently. Only roots whose SyncType matches no
        // method are reported in Skipped.
        if (root.SyncType is not null)
        {
          // State exactly which definition cannot apply (its SyncType doesn't exist on any
          // ProjectMethod) so nobody wonders why a whole subtree never ran.
          var reason = $"SyncType '{root.SyncType}' olan hiçbir ProjectMethod yok. " +
                       "Definition'ın SyncType'ı gerçek ProjectMethod'unkiyle aynı mı?";
          result.Skipped.Add(new Mapp.MappingOrchestrationSkip { MappingKey = root.Key, Reason = reason });
          result.SkippedCount++;
        }
        continue;
      }

      // Structural validation: duplicate MappingKey, or the same destination field under one parent,
      // silently corrupts mappings at runtime — catch it here instead.
      var dupKey = FlattenKeys(root).GroupBy(k => k).FirstOrDefault(g => g.Count() > 1)?.Key;
      // Only the first duplicated key of a root is reported. These validation errors do not remove
      // the root from the pass. In a non-test run they still prevent tx.Complete, and in test mode
      // the pass runs with them.
      if (dupKey is not null)
      {
        var msg = $"Tekrarlanan MappingKey '{dupKey}' (root: {root.Key}). Key'ler ağaç içinde benzersiz olmalı.";
        result.Errors.Add(msg);
        result.ValidationErrors.Add(new Mapp.MappingValidationIssue
        {
          Code = "DUPLICATE_MAPPING_KEY", MappingKey = root.Key, Message = msg
        });
      }
      // FindDuplicateParentFieldNames yields at most one name per parent node, so several errors
      // can come from one root.
      foreach (var fieldName in FindDuplicateParentFieldNames(root))
      {
        var msg = $"Aynı parent altında tekrarlanan hedef alan (ParentFieldName) '{fieldName}' " +
                  $"(root: {root.Key}). MappingEngine'de sessizce veri kaybına yol açar; her parent altında benzersiz olmalı.";
        result.Errors.Add(msg);
        result.ValidationErrors.Add(new Mapp.MappingValidationIssue
        {
          Code = "DUPLICATE_PARENT_FIELD_NAME", MappingKey = root.Key, Message = msg
        });
      }
    }

    // Test mode writes nothing, so it needs no transaction.
    if (testMode)
    {
      await RunPassAsync();
    }
    else
    {
      // Atomic across the whole run: all-or-nothing, including the case where a mid-loop error
      // leaves a partially-populated result behind.
      var txOptions = new System.Transactions.TransactionOptions
      {
        Timeout = TimeSpan.FromMinutes(10),
        IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
      };
      // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction follow the awaits
      // inside RunPassAsync. Without it, the repository calls after the first await would run
      // outside the scope.
      using var tx = new System.Transactions.TransactionScope(
        System.Transactions.TransactionScopeOption.Required, txOptions,
        System.Transactions.TransactionScopeAsyncFlowOption.Enabled);
      await RunPassAsync();
      // Errors also counts discovery, Build and validation errors from before the pass. Any of
      // them leaves the scope uncompleted, so disposing it rolls back every write of the run.
      if (result.Errors.Count == 0) tx.Complete();
    }

    if (!testMode && result.Errors.Count > 0)
    {
      // After a rollback the Created, Updated and Deleted lists would describe writes that were
      // not kept, so they are emptied. Skipped, Unchanged and the error lists stay intact to
      // explain why.
      result.Created.Clear(); result.Updated.Clear(); result.Deleted.Clear();
      result.CreatedCount = 0; result.UpdatedCount = 0; result.DeletedCount = 0;
    }

    return result;

    // Local function capturing methods, roots, allowDelete, testMode and result. It runs once,
    // either inside the transaction or without one.
    async Task RunPassAsync()
    {
      foreach (var method in methods)
      {
        // Several methods with the same SyncType each receive the same roots, so one definition
        // may produce rows for many methods.
        var methodRoots = roots.Where(r => r.SyncType == method.SyncType).ToList();
        if (methodRoots.Count == 0)
        {
          // No definition left in code for this method: its rows are removed only on explicit request.
          var stale = (await _mappingDb.GetFilter(m => m.ProjectMethodID == method.ProjectMethodID, true)).ToList();
          // A method that has neither definitions nor rows needs no action and is not reported.
          if (stale.Count == 0) continue;
          if (!allowDelete)
          {
            var reason = $"SyncType '{method.SyncType}' için kod tarafında artık hiçbir tanım yok, " +
                         $"ancak DB'de {stale.Count} satır var (deployment eksikliği mi, kasıtlı kaldırma mı " +
                         "belirsiz). Silmek için allowDelete=true ile çalıştırın.";
            result.Skipped.Add(new Mapp.MappingOrchestrationSkip
            {
              ProjectMethodID = method.ProjectMethodID, Reason = reason
            });
            result.SkippedCount++;
            continue;
          }
          try
          {
            // The stale rows serve as both the orphan list and the parent lookup, so their depth
            // can be computed from each other.
            foreach (var orphan in OrderByDepthDescending(stale, stale))
            {
              // The script cache entry is invalidated even in test mode, although nothing was
              // deleted.
              if (!testMode) await _mappingDb.Delete(orphan);
              MappingEngine.InvalidateScriptCache(orphan.ProjectMappingID);
              result.Deleted.Add(new Mapp.MappingOrchestrationItem
              {
                ProjectMappingID = orphan.ProjectMappingID,
                ProjectMethodID = method.ProjectMethodID,
                MappingKey = orphan.MappingKey,
                Description = orphan.Description
              });
              result.DeletedCount++;
            }
          }
          catch (Exception ex)
          {
            var msg = $"Terk edilmiş satırlar silinirken hata: {ex.GetBaseException().Message}";
            result.Errors.Add($"ProjectMethod {method.ProjectMethodID}: {msg}");
            result.Skipped.Add(new Mapp.MappingOrchestrationSkip
            {
              ProjectMethodID = method.ProjectMethodID, Reason = msg
            });
            result.SkippedCount++;
          }
          continue;
        }

        // Several definitions landing on the same method must not share a MappingKey.
        var sharedKeys = methodRoots.SelectMany(FlattenKeys).GroupBy(k => k)
                                    .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        // Example: two definitions for the same SyncType both declaring key "Order". The whole
        // method is then skipped with no writes for it, and the recorded error blocks the commit.
        if (sharedKeys.Count > 0)
        {
          var msg = "'" + string.Join("', '", sharedKeys) +
                    "' key(ler)i aynı metoda düşen birden fazla tanımda çakışıyor. Bu tanımlar farklı MappingKey kullanmalı.";
          result.Errors.Add($"ProjectMethod {method.ProjectMethodID}: {msg}");
          result.Skipped.Add(new Mapp.MappingOrchestrationSkip
          {
            ProjectMethodID = method.ProjectMethodID, Reason = msg
          });
          result.ValidationErrors.Add(new Mapp.MappingValidationIssue
          {
            Code = "DUPLICATE_MAPPING_KEY_ACROSS_DEFINITIONS",
            MappingKey = string.Join(", ", sharedKeys),
            Message = $"ProjectMethod {method.ProjectMethodID}: {msg}"
          });
          result.SkippedCount++;
          continue;
        }

        try
        {
          // Existing rows are loaded once per method and shared by every root. usedIds lets each
          // row be claimed by at most one node across all of the method's roots.
          var existing = (await _mappingDb.GetFilter(m => m.ProjectMethodID == method.ProjectMethodID, true)).ToList();
          var usedIds = new HashSet<int>();
          foreach (var root in methodRoots)
            await ReconcileNodeAsync(root, null, method, existing, usedIds, testMode, result);

          // Rows this method's definitions cannot account for. Ordered child-first so the
          // self-referential FK (ParentMappingID → ProjectMapping) never trips mid-DELETE.
          var orphans = existing.Where(e => !usedIds.Contains(e.ProjectMappingID)).ToList();
          // Depth is measured through all existing rows, not only the orphans. An orphan whose
          // parent is kept therefore still sorts deeper than a root-level orphan.
          foreach (var orphan in OrderByDepthDescending(orphans, existing))
          {
            // Deletion uses the in-memory row loaded before reconciliation.
            if (!testMode) await _mappingDb.Delete(orphan);
            MappingEngine.InvalidateScriptCache(orphan.ProjectMappingID);
            result.Deleted.Add(new Mapp.MappingOrchestrationItem
            {
              ProjectMappingID = orphan.ProjectMappingID,
              ProjectMethodID = method.ProjectMethodID,
              MappingKey = orphan.MappingKey,
              Description = orphan.Description
            });
            result.DeletedCount++;
          }
        }
        catch (Exception ex)
        {
          // Per-method isolation: other methods keep processing instead of aborting the whole run.
          var msg = $"İşlenirken hata: {ex.GetBaseException().Message}";
          // The run continues with the next method. In a non-test run this error still leaves the
          // transaction uncompleted, so the other methods' writes are rolled back too.
          result.Errors.Add($"ProjectMethod {method.ProjectMethodID}: {msg}");
          result.Skipped.Add(new Mapp.MappingOrchestrationSkip
          {
            ProjectMethodID = method.ProjectMethodID, Reason = msg
          });
          result.SkippedCount++;
        }
      }
    }
  }

  // ------------------------------------------------------------
  //  Reconciling one node (and recursing into children)
  // ------------------------------------------------------------
  private async Task ReconcileNodeAsync(
    MappingDefinitionNode node, int? parentDbId, ProjectMethod method, List<ProjectMapping> existing,
    HashSet<int> usedIds, bool testMode, Mapp.MappingOrchestrationResult result)
  {
    // Models are the CLR full names. srcType and trgType come from the MappedSourceType
    // attribute's Name and are empty when the attribute is absent. A node without SourceType
    // stores empty strings for both source values.
    var srcModel = node.SourceType?.FullName ?? "";
    var trgModel = node.TargetType.FullName;
    var srcType = node.SourceType is not null ? SourceTypeName(node.SourceType) : "";
    var trgType = SourceTypeName(node.TargetType);
    var mode = node.Mode?.ToString();

    // Primary match: the definition's stable key. Fallback (rows without a key): the structural
    // identity — root-level by models, child-level by parent row and ParentFieldName.
    var matched = existing.FirstOrDefault(e => e.MappingKey == node.Key && !usedIds.Contains(e.ProjectMappingID))
                  ?? (node.ParentFieldName is null
                    ? existing.FirstOrDefault(e => e.MappingKey is null && e.ParentMappingID is null
                        && e.SourceModel == srcModel && e.TargetModel == trgModel && !usedIds.Contains(e.ProjectMappingID))
                    : existing.FirstOrDefault(e => e.MappingKey is null
                        && e.ParentMappingID == parentDbId && e.ParentFieldName == node.ParentFieldName
                        && !usedIds.Contains(e.ProjectMappingID)));

    int thisDbId;
    // The usedIds check in each match keeps two nodes from claiming one row. The keyless fallback
    // only considers rows whose MappingKey is null, so a row keyed for another node is never taken
    // over.
    if (matched is not null)
    {
      // changed must be computed before Apply overwrites the row's fields. Eq treats null and
      // empty as equal, so a null Description in the database and an empty one in code do not
      // count as a change.
      var changed = !Eq(matched.MappingKey, node.Key) || !Eq(matched.SourceType, srcType) || !Eq(matched.TargetType, trgType)
                    || !Eq(matched.SourceModel, srcModel) || !Eq(matched.TargetModel, trgModel)
                    || !Eq(matched.Description, node.Description) || !Eq(matched.MappingMode, mode)
                    || !Eq(matched.ParentFieldName, node.ParentFieldName)
                    || !Eq(matched.SourceFieldName, node.SourceFieldName)
                    || !Eq(matched.SourceAlias, node.SourceAlias) || !Eq(matched.TargetAlias, node.TargetAlias)
                    || !Eq(matched.Condition, node.Condition)
                    || matched.ParentMappingID != parentDbId
                    || matched.ProjectID != method.ProjectID;

      // Apply always copies the node onto the tracked row. When nothing changed, no Update is
      // issued, so the copy affects only memory.
      Apply(matched, node, method, parentDbId, srcType, trgType, srcModel, trgModel, mode);
      if (changed)
      {
        if (!testMode) await _mappingDb.Update(matched);
        MappingEngine.InvalidateScriptCache(matched.ProjectMappingID);
        result.Updated.Add(new Mapp.MappingOrchestrationItem
        {
          ProjectMappingID = matched.ProjectMappingID,
          ProjectMethodID = method.ProjectMethodID,
          MappingKey = node.Key,
          Description = node.Description
        });
        result.UpdatedCount++;
      }
      else
      {
        // ProjectMapping carries no SyncType column of its own, so an up-to-date row is grouped
        // under the SyncType of the method it belongs to.
        var syncTypeKey = method.SyncType?.ToString() ?? "Unknown";
        Mapp.MappingGroupedEntries.Add(result.Unchanged, syncTypeKey,
          $"ProjectMethod {method.ProjectMethodID}: MappingKey='{node.Key}' zaten güncel.");
        result.UnchangedCount++;
      }
      // The row is claimed whether it was updated or unchanged, which protects it from the orphan
      // deletion.
      usedIds.Add(matched.ProjectMappingID);
      thisDbId = matched.ProjectMappingID;
    }
    else
    {
      // A new row gets the same field values through Apply as an updated one.
      var row = new ProjectMapping();
      Apply(row, node, method, parentDbId, srcType, trgType, srcModel, trgModel, mode);

      if (!testMode)
      {
        await _mappingDb.Add(row);
        thisDbId = row.ProjectMappingID; // needed below (if node has children) so DB-mode can insert them correctly
        usedIds.Add(row.ProjectMappingID);
      }
      else
        thisDbId = 0;

      result.Created.Add(new Mapp.MappingOrchestrationItem
      {
        ProjectMappingID = thisDbId,
        ProjectMethodID = method.ProjectMethodID,
        MappingKey = node.Key,
        Description = node.Description
      });
      result.CreatedCount++;
    }

    // Recursion runs parent-first, so a parent's id is known before its children are matched or
    // inserted.
    foreach (var child in node.Children)
      await ReconcileNodeAsync(child, thisDbId, method, existing, usedIds, testMode, result);
  }

  /// <summary>
  /// Sets every column the orchestrator manages, including project, method and parent link. A moved
  /// node is therefore rewritten in full rather than patched.
  /// </summary>
  private static void Apply(ProjectMapping row, MappingDefinitionNode node, ProjectMethod method, int? parentDbId,
                            string srcType, string trgType, string srcModel, string trgModel, string? mode)
  {
    row.ProjectID = method.ProjectID;
    row.ProjectMethodID = method.ProjectMethodID;
    row.MappingKey = node.Key;
    row.SourceType = srcType;
    row.TargetType = trgType;
    row.SourceModel = srcModel;
    row.TargetModel = trgModel;
    row.Description = node.Description;
    row.MappingMode = mode;
    row.ParentMappingID = parentDbId;
    row.ParentFieldName = node.ParentFieldName;
    row.SourceFieldName = node.SourceFieldName;
    row.SourceAlias = node.SourceAlias;
    row.TargetAlias = node.TargetAlias;
    row.Condition = node.Condition;
  }

  // ------------------------------------------------------------
  //  Helpers
  // ------------------------------------------------------------
  private static string SourceTypeName(Type t) =>
    t.GetCustomAttribute<LorlaNor.Abstract.Shared.MappedSourceType>()?.Name ?? "";

  /// <summary>
  /// Used only for string columns; ParentMappingID and ProjectID are compared directly.
  /// </summary>
  private static bool Eq(string? a, string? b) => (a ?? "") == (b ?? "");

  /// <summary>
  /// Pre-order walk: a root with children B and C, where B has child D, yields root, B, D, C.
  /// </summary>
  private static IEnumerable<string> FlattenKeys(MappingDefinitionNode node)
  {
    yield return node.Key;
    foreach (var c in node.Children) foreach (var k in FlattenKeys(c)) yield return k;
  }

  /// <summary>
  /// Groups only direct children, so the same ParentFieldName under two different parents is
  /// allowed.
  /// </summary>
  private static IEnumerable<string> FindDuplicateParentFieldNames(MappingDefinitionNode node)
  {
    var dup = node.Children.GroupBy(c => c.ParentFieldName).FirstOrDefault(g => g.Count() > 1);
    if (dup is not null) yield return dup.Key;
    foreach (var child in node.Children) foreach (var d in FindDuplicateParentFieldNames(child)) yield return d;
  }

  /// <summary>
  /// Returns the orphans sorted so that deeper rows come first, using all to walk up parent links.
  /// </summary>
  private static IEnumerable<EntityModel.Internal.ProjectMapping> OrderByDepthDescending(
    List<EntityModel.Internal.ProjectMapping> orphans, List<EntityModel.Internal.ProjectMapping> all)
  {
    // ProjectMappingID must be unique within all, or ToDictionary throws.
    var byId = all.ToDictionary(x => x.ProjectMappingID);
    return orphans.OrderByDescending(m =>
    {
      int depth = 0, guard = 0;
      var cur = m;
      // Example: A is a root, B's parent is A and C's parent is B, giving depths 0, 1 and 2 and a
      // delete order of C, B, A. The walk stops at a parent not in all, and guard caps it at 1000
      // steps so a parent cycle cannot loop forever.
      while (cur.ParentMappingID is { } pid && byId.TryGetValue(pid, out var parent) && guard++ < 1000)
      {
        depth++; cur = parent;
      }
      return depth;
    });
  }
}
