namespace LorlaNor.Core.Enums
{
    /// <summary>The kind of data a project method synchronises; mapping definitions are matched on it.</summary>
    public enum SyncType
    {
        Product,
        Customer,
        Order,
        Stock,
        Price
    }

    /// <summary>How a mapping node fills its target: one item per source item, one object, or a template.</summary>
    public enum MappingMode
    {
        List,
        Object,
        Template
    }
}
