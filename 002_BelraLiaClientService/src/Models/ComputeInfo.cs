/*
 * JSON compute section holding the VM name, resource and subscription IDs, resource group, OS
 * type, SKU and location as strings. JSON names are mapped explicitly through attributes, so the
 * C# property casing does not matter.
 */
using System.Text.Json.Serialization;

namespace BelraLia.Client.Service.Models
{
    public class ComputeInfo
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }
        [JsonPropertyName("resourceId")]
        public string ResourceId { get; set; }
        [JsonPropertyName("subscriptionId")]
        public string SubscriptionId { get; set; }
        [JsonPropertyName("resourceGroupName")]
        public string ResourceGroupName { get; set; }

        [JsonPropertyName("osType")]
        public string OsType { get; set; }

        [JsonPropertyName("sku")]
        public string Sku { get; set; }

        [JsonPropertyName("location")]
        public string Location { get; set; }
    }
}
