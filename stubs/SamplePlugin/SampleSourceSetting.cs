// Sample source plug-in used by the scripts and tests, standing in for the real plug-ins that can't be had
// here. Its settings class: registered as a singleton by AddGeneralServices and filled at start
// (LoadSettings) from the SystemSetting rows whose group key is "SampleSourceSetting".

using LorlaNor.Core.Configuration;

namespace LorlaNor.Source.Sample
{
    public class SampleSourceSetting : ISystemSetting
    {
        /// <summary>The sample system's address; only stored and shown.</summary>
        public string ApiUrl { get; set; } = "http://127.0.0.1/sample";

        /// <summary>How many rows "Sample Sources" returns at most (not positive: 50).</summary>
        public int PageSize { get; set; } = SampleSource.DefaultPageSize;

        /// <summary>No value unless stored.</summary>
        public int? TimeoutSeconds { get; set; }
    }
}
