// Sample source plug-in used by the scripts and tests, standing in for the real plug-ins that can't be had
// here. Its event consumer: registered scoped by AddGeneralServices and called by EventPublisher for a
// source whose type is "SampleSource" or "Sample Source" (this assembly holds the [SourceType("SampleSource", ...)] class).

using LorlaNor.Abstract.Entities.Sample;
using LorlaNor.Core.Events;

namespace LorlaNor.Source.Sample
{
    public class SampleStockChangedConsumer : IConsumer<SampleStockChangedEvent>
    {
        /// <summary>"Sample handled {Sku} x{Quantity} for source {sourceId}".</summary>
        public Task<object> HandleEventAsync(SampleStockChangedEvent eventMessage, int sourceId, object[] parameters)
        {
            if (eventMessage == null)
                throw new ArgumentNullException(nameof(eventMessage));
            return Task.FromResult<object>(
                $"Sample handled {eventMessage.Sku} x{eventMessage.Quantity} for source {sourceId}");
        }
    }
}
