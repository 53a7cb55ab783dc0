// Sample source plug-in used by the scripts and tests, standing in for the real plug-ins that can't be had
// here. Its code-first mapping definition, read by MappingTreeOrchestrator: one root "SampleProduct"
// (SyncType Product) with one list child on the target's Variants.

using LorlaNor.Abstract.Entities.Sample;
using LorlaNor.Core.Enums;
using LorlaNor.Core.Mapping.Orchestration;

namespace LorlaNor.Source.Sample
{
    public class SampleProductMappingDefinition : IMappingDefinition
    {
        public const string RootKey = "SampleProduct";
        public const string VariantsKey = "SampleProductVariants";

        public void Build(MappingBuilder builder)
        {
            builder.Add(new MappingDefinitionNode
            {
                Key = RootKey,
                SyncType = SyncType.Product,
                SourceType = typeof(SampleProductModel),
                TargetType = typeof(TargetProductModel),
                Mode = MappingMode.List,
                Description = "Sample product",
                Children =
                {
                    new MappingDefinitionNode
                    {
                        Key = VariantsKey,
                        SourceType = typeof(SampleVariantModel),
                        TargetType = typeof(TargetVariantModel),
                        Mode = MappingMode.List,
                        ParentFieldName = nameof(TargetProductModel.Variants),
                        SourceFieldName = nameof(SampleProductModel.Variants),
                        Description = "Sample product variants"
                    }
                }
            });
        }
    }
}
