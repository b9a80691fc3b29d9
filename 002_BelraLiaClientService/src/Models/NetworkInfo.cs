/*
 * Network section whose interfaces are left untyped as object, so their JSON shape is not fixed
 * here.
 */
using System.Text.Json.Serialization;

namespace BelraLia.Client.Service.Models
{
    public class NetworkInfo
    {
        [JsonPropertyName("interfaces")]
        public object Interfaces { get; set; }
    }
}
