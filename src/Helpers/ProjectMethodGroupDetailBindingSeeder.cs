/*
 * Keeps the ProjectMethodGroupDetailBinding link table complete between group details and method
 * bindings that share a ProjectMethodID. Each method reads the candidate rows, reads the links
 * that already exist, and bulk-adds only the missing pairs, so running either method again adds
 * nothing new. Links created for a detail start enabled, while links created for a binding start
 * disabled.
 */
using System.Linq.Expressions;
using LorlaNor.Core;
using EntityModel.Internal;

namespace LorlaNor.Services.Helpers
{
    /// <summary>
    /// Belirli bir ProjectMethodGroupDetail icin binding seed eder.
    /// </summary>
    public static class ProjectMethodGroupDetailBindingSeeder
    {
        /// <summary>
        /// Belirli bir ProjectMethodGroupDetail icin seed eder.
        /// </summary>
        public static async Task SeedBindingsForDetailAsync(
            IRepository<ProjectMethodBinding> bindingRepository,
            IRepository<ProjectMethodGroupDetailBinding> detailBindingRepository,
            int projectMethodGroupDetailId,
            int projectMethodId)
        {
            var bindings = await bindingRepository.GetFilter(b =>
                b.ProjectMethodID == projectMethodId, true);

            // With no bindings for the method there is nothing to link, so the detail-binding
            // table is not read at all.
            if (bindings == null || !bindings.Any()) return;

            var existingDetailBindings = await detailBindingRepository.GetFilter(x =>
                x.ProjectMethodGroupDetailID == projectMethodGroupDetailId, true);

            var existingBindingIds = existingDetailBindings
                .Select(x => x.ProjectMethodBindingID)
                .ToHashSet();

            // Example: if the method has bindings 5, 6 and 7 and the detail is already linked to
            // 6, new rows are made for 5 and 7 only, each with Status true.
            var toAdd = bindings
                .Where(b => !existingBindingIds.Contains(b.ProjectMethodBindingID))
                .Select(b => new ProjectMethodGroupDetailBinding
                {
                    ProjectMethodGroupDetailID = projectMethodGroupDetailId,
                    ProjectMethodBindingID = b.ProjectMethodBindingID,
                    Status = true
                }).ToList();

            if (toAdd.Count > 0)
                await detailBindingRepository.BulkAdd(toAdd);
        }

        /// <summary>
        /// Belirli bir projectMethodBindingId icin tum detail'lara seed eder.
        /// </summary>
        public static async Task SeedBindingForExistingDetailsAsync(
            IRepository<ProjectMethodGroupDetail> detailRepository,
            IRepository<ProjectMethodGroupDetailBinding> detailBindingRepository,
            int projectMethodId,
            int projectMethodBindingId)
        {
            var details = await detailRepository.GetFilter(d =>
                d.ProjectMethodID == projectMethodId, true);

            if (details == null || !details.Any()) return;

            var detailIds = details.Select(d => d.ProjectMethodGroupDetailID).ToList();

            // Only links for this one binding among the method's details are fetched, which is
            // enough to find the details that already have it.
            var existingBindings = await detailBindingRepository.GetFilter(x =>
                x.ProjectMethodBindingID == projectMethodBindingId &&
                detailIds.Contains(x.ProjectMethodGroupDetailID), true);

            var existingDetailIds = existingBindings
                .Select(x => x.ProjectMethodGroupDetailID)
                .ToHashSet();

            // Example: if the details are 10, 11 and 12 and only 11 has a link to this binding,
            // rows are made for 10 and 12, each with Status false.
            var toAdd = detailIds
                .Where(detailId => !existingDetailIds.Contains(detailId))
                .Select(detailId => new ProjectMethodGroupDetailBinding
                {
                    ProjectMethodGroupDetailID = detailId,
                    ProjectMethodBindingID = projectMethodBindingId,
                    Status = false
                }).ToList();

            if (toAdd.Count > 0)
                await detailBindingRepository.BulkAdd(toAdd);
        }
    }
}
