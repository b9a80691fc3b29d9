/*
 * JSON shape with compute and network sections, matched by their lowercase property names.
 */
using System.Text.Json.Serialization;

namespace BelraLia.Client.Service.Models
{
    public class AzureInstanceMetadata
    {
        [JsonPropertyName("compute")]
        public ComputeInfo Compute { get; set; }
        [JsonPropertyName("network")]
        public NetworkInfo Network { get; set; }
    }
}
