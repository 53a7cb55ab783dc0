// Sample source plug-in used by the scripts and tests, standing in for the real plug-ins (and their
// LorlaNor.Abstract.Entities.dll) that can't be had here. These are the mapping models a source's
// GetSourceTargetTypes lists and the sample mapping definition (SampleProduct) points at.

using LorlaNor.Abstract.Shared;

namespace LorlaNor.Abstract.Entities.Sample
{
    /// <summary>A product as the sample source system delivers it.</summary>
    [MappedSourceType("Sample")]
    public class SampleProductModel : IMappingModel
    {
        public string Sku { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public int Quantity { get; set; }
        public List<SampleVariantModel> Variants { get; set; } = new();
        public SampleBrandModel Brand { get; set; }
    }

    [MappedSourceType("Sample")]
    public class SampleVariantModel : IMappingModel
    {
        public string Code { get; set; }
        public string Color { get; set; }
        public int Quantity { get; set; }
    }

    [MappedSourceType("Sample")]
    public class SampleBrandModel : IMappingModel
    {
        public string Name { get; set; }
        public string Country { get; set; }
    }

    /// <summary>A product as the sample target system takes it.</summary>
    [MappedSourceType("SampleTarget")]
    public class TargetProductModel : IMappingModel
    {
        public string Code { get; set; }
        public string Title { get; set; }
        public decimal Price { get; set; }
        public int Stock { get; set; }
        public List<TargetVariantModel> Variants { get; set; } = new();
        public TargetBrandModel Brand { get; set; }
    }

    [MappedSourceType("SampleTarget")]
    public class TargetVariantModel : IMappingModel
    {
        public string Code { get; set; }
        public string Color { get; set; }
        public int Stock { get; set; }
    }

    [MappedSourceType("SampleTarget")]
    public class TargetBrandModel : IMappingModel
    {
        public string Name { get; set; }
        public string Country { get; set; }
    }
}
