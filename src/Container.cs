/*
 * Maps the JSON field container_id onto a container's integer ID.
 */
using System.Text.Json.Serialization;
namespace LorlaNor.Services
{
    public class Container
    {
        [JsonPropertyName("container_id")]
        public int ContainerID { get; set; }
    }
}
