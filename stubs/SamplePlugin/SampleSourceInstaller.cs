// Sample source plug-in used by the scripts and tests, standing in for the real plug-ins that can't be had
// here. The installer: registered scoped by AddGeneralServices, run by InstallSources at start and by
// SourceOperation.SourcesUninstallOperations; it keeps one "SampleSource" row in the program's Source table.

using LorlaNor.Core;
using LorlaNor.Core.Infrastructure;
using SourceEntity = EntityModel.Internal.Source;

namespace LorlaNor.Source.Sample
{
    public class SampleSourceInstaller : ISourceInstallation
    {
        private readonly IRepository<SourceEntity> _sources;

        public SampleSourceInstaller(IRepository<SourceEntity> sources) => _sources = sources;

        /// <summary>Adds Source { SourceName "Sample Source", SourceType "SampleSource" } unless a "SampleSource" row exists.</summary>
        public async Task Install()
        {
            if (await _sources.Any(x => x.SourceType == SampleSource.Key))
                return;
            await _sources.Add(new SourceEntity { SourceName = SampleSource.Name, SourceType = SampleSource.Key });
        }

        /// <summary>Removes every Source row of type "SampleSource" (none is fine) and returns true.</summary>
        public async Task<bool> Uninstall()
        {
            var rows = await _sources.GetFilter(x => x.SourceType == SampleSource.Key, true);
            if (rows.Count > 0)
                await _sources.BulkDelete(rows);
            return true;
        }
    }
}
