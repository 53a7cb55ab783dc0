/*
 * Serilog enricher that attaches the source name, method name and extra text captured at
 * construction to each log event it is given.
 */
using Serilog.Core;
using Serilog.Events;

namespace LorlaNor.Core.Misc
{
    /// <summary>Adds the source, method and extra text of a log call to its event.</summary>
    public class PropertyBagEnricher : ILogEventEnricher
    {
        private readonly string _sourceName;
        private readonly string _methodName;
        private readonly string _extra;

        public PropertyBagEnricher(string sourceName, string methodName, string extra)
        {
            _sourceName = sourceName;
            _methodName = methodName;
            _extra = extra;
        }

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // AddPropertyIfAbsent leaves an event's existing property of the same name alone, so a
            // value already on the event wins over the one stored here.
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("SourceName", _sourceName));
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("MethodName", _methodName));
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("Extra", _extra));
        }
    }
}
