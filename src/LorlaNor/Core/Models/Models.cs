using System.Text.Json.Serialization;

namespace LorlaNor.Core.Models
{
    /// <summary>One chosen option of a lookup cell: [{"label": .., "value": ..}].</summary>
    public class LookUpSelectedModel
    {
        public string label { get; set; }
        public string value { get; set; }
    }
}

namespace LorlaNor.Core.Models.Management
{
    /// <summary>The container's details as the management server returns them.</summary>
    public class ContainerResponse
    {
        [JsonPropertyName("container_id")]
        public int ContainerID { get; set; }
        [JsonPropertyName("email")]
        public string Email { get; set; }
        [JsonPropertyName("container_description")]
        public string ContainerDescription { get; set; }
        [JsonPropertyName("bill_site_uuid")]
        public string BillIxdedorSiteUUID { get; set; }
        [JsonPropertyName("container_image_tag")]
        public string ContainerImageTag { get; set; }
        [JsonPropertyName("is_base")]
        public bool IsBase { get; set; }
        [JsonPropertyName("integrations")]
        public List<string> Integrations { get; set; }
    }

    public class IntegrationLicenseRootResponse
    {
    }
}

namespace LorlaNor.Services
{
    /// <summary>The envelope of the container returned by the management server.</summary>
    public class Root
    {
        [JsonPropertyName("container")]
        public Container Container { get; set; }
    }
}

namespace LorlaNor.Core.Models.Source
{
    /// <summary>sources.json in the upload folder: the uploaded versions and what to do with each source.</summary>
    public class Sources
    {
        public List<UploadedSource> UploadedSources { get; set; } = new();
    }

    public class UploadedSource
    {
        public string VerName { get; set; }
        public List<SourceEntry> Sources { get; set; } = new();
    }

    public class SourceEntry
    {
        public string Name { get; set; }
        public bool WillItInstall { get; set; }
        public bool WillItUninstall { get; set; }
        public bool IsInstalled { get; set; }
    }
}

namespace LorlaNor.Core.Infrastructure.Models
{
    public class CurrentUser
    {
    }
}

namespace LorlaNor.Core.Objects
{
    /// <summary>Name to type or method; Add throws on a duplicate name.</summary>
    public class TDictionary : Dictionary<string, object>
    {
    }
}
