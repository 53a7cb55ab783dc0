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
    private readonly IRepository<ProjectMethodBinding> _bindingRepository;
    private readonly IRepository<ProjectMethodGroupDetail> _groupDetailRepository;
    private readonly IRepository<ProjectMethodGroupDetailBinding> _groupDetailBindingRepository;

    /// <summary>
    /// The hook runs only for inserted rows; the comparison ignores case.
    /// </summary>
    public IReadOnlySet<string> OperationTypes { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "INSERT" };

    public ProjectMethodBindingSeedHook(
        IRepository<ProjectMethodBinding> bindingRepository,
        IRepository<ProjectMethodGroupDetail> groupDetailRepository,
        IRepository<ProjectMethodGroupDetailBinding> groupDetailBindingRepository)
    {
        _bindingRepository = bindingRepository;
        _groupDetailRepository = groupDetailRepository;
        _groupDetailBindingRepository = groupDetailBindingRepository;
    }

    public string TableName => nameof(ProjectMethodBinding);

    public async Task RunAsync(PendingStateResponseItem item, CancellationToken ct)
    {
        // IDs that cannot be resolved throw rather than skip, so the seeding failure surfaces to
        // the caller.
        if (!TryResolveIds(item, out var projectMethodId, out var globalId)
            || await _bindingRepository.First(x => x.GlobalID == globalId, true) is not { } binding)
            throw new InvalidOperationException($"ProjectMethodBinding ID'leri çözülemedi: KeyValue={item.KeyValue}");

        await ProjectMethodGroupDetailBindingSeeder.SeedBindingForExistingDetailsAsync(
            _groupDetailRepository, _groupDetailBindingRepository,
            projectMethodId, binding.ProjectMethodBindingID);
    }

    /// <summary>
    /// ProjectMethodID must be in the captured values. The insert never writes the primary key, so
    /// the binding ID is the local one, read back by the row's key: its GlobalID, the KeyValue.
    /// </summary>
    private static bool TryResolveIds(PendingStateResponseItem item, out int projectMethodId, out Guid globalId)
    {
        projectMethodId = 0;
        globalId = Guid.Empty;
        if (item.CurrentValuesRaw is null) return false;

        var pmToken = item.CurrentValuesRaw["ProjectMethodID"];
        // ToString on the token allows the ID to be stored as either a JSON number or a numeric
        // string.
        if (pmToken is null || !int.TryParse(pmToken.ToString(), out projectMethodId)) return false;

        return Guid.TryParse(item.KeyValue, out globalId);
    }
}
