using Newtonsoft.Json.Linq;
using EntityModel.Internal;
using LorlaNor.Core;
using LorlaNor.Core.Infrastructure.Migrations;
using LorlaNor.Services.Helpers;

namespace LorlaNor.Services.Misc;

/// <summary>
/// Migration apply sonrası koşar: eklenen ProjectMethodBinding için
/// ProjectMethodGroupDetailBinding expansion'ını mevcut detail'lar icin tamamlar.
/// </summary>
public sealed class ProjectMethodBindingSeedHook : IMigrationPostApplyHook
{
    private readonly IRepository<ProjectMethodGroupDetail> _groupDetailRepository;
    private readonly IRepository<ProjectMethodGroupDetailBinding> _groupDetailBindingRepository;

    /// <summary>
    /// The hook runs only for inserted rows; the comparison ignores case.
    /// </summary>
    public IReadOnlySet<string> OperationTypes { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "INSERT" };

    public ProjectMethodBindingSeedHook(
        IRepository<ProjectMethodGroupDetail> groupDetailRepository,
        IRepository<ProjectMethodGroupDetailBinding> groupDetailBindingRepository)
    {
        _groupDetailRepository = groupDetailRepository;
        _groupDetailBindingRepository = groupDetailBindingRepository;
    }

    public string TableName => nameof(ProjectMethodBinding);

    public async Task RunAsync(PendingStateResponseItem item, CancellationToken ct)
    {
        // IDs that cannot be resolved throw rather than skip, so the seeding failure surfaces to
        // the caller.
        if (!TryResolveIds(item, out var projectMethodId, out var projectMethodBindingId))
            throw new InvalidOperationException($"ProjectMethodBinding ID'leri çözülemedi: KeyValue={item.KeyValue}");

        await ProjectMethodGroupDetailBindingSeeder.SeedBindingForExistingDetailsAsync(
            _groupDetailRepository, _groupDetailBindingRepository,
            projectMethodId, projectMethodBindingId);
    }

    /// <summary>
    /// ProjectMethodID must be in the captured values; the binding ID comes from them first and
    /// falls back to the row's KeyValue.
    /// </summary>
    private static bool TryResolveIds(PendingStateResponseItem item, out int projectMethodId, out int projectMethodBindingId)
    {
        projectMethodId = 0;
        projectMethodBindingId = 0;
        if (item.CurrentValuesRaw is null) return false;

        var pmToken = item.CurrentValuesRaw["ProjectMethodID"];
        // ToString on the token allows the ID to be stored as either a JSON number or a numeric
        // string.
        if (pmToken is null || !int.TryParse(pmToken.ToString(), out projectMethodId)) return false;

        var pmbToken = item.CurrentValuesRaw["ProjectMethodBindingID"];
        if (pmbToken is not null && int.TryParse(pmbToken.ToString(), out projectMethodBindingId)) return true;

        return int.TryParse(item.KeyValue, out projectMethodBindingId);
    }
}
