// Sample source plug-in used by the scripts and tests, standing in for the real plug-ins (and their
// LorlaNor.Abstract.Entities.dll) that can't be had here. The event the sample plug-in's consumer
// (SampleStockChangedConsumer) handles when the program publishes it.

namespace LorlaNor.Abstract.Entities.Sample
{
    public class SampleStockChangedEvent
    {
        public string Sku { get; set; }
        public int Quantity { get; set; }
    }
}
