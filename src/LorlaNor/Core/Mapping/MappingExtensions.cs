namespace LorlaNor.Core.Mapping
{
    /// <summary>
    /// Imported statically by every generated mapping script, so field formulas and conditions can call
    /// its members unqualified.
    /// </summary>
    public static class MappingExtensions
    {
    }
}
