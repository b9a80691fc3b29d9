/*
 * Adds the settings from RegistryConfiguration.GetRegistrySettings to a configuration builder as
 * an in-memory source, or leaves the builder untouched when that lookup returns null. Either way
 * the same builder is returned for chaining.
 */
using Microsoft.Extensions.Configuration;

namespace BelraLia.Client.Service.Helpers;

public static class RegistryConfigurationExtensions
{
    public static IConfigurationBuilder AddRegistrySettings(this IConfigurationBuilder builder)
    {
        var reg = RegistryConfiguration.GetRegistrySettings();
        if (reg != null)
        {
            var memory = reg
                .Select(kv => new KeyValuePair<string, string?>(kv.Key, kv.Value))
                .ToList();
            builder.AddInMemoryCollection(memory!);
        }
        return builder;
    }
}
