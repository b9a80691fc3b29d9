using System.Globalization;
using System.Linq;
using System.Text;
using BelraLia.Shared.DTO.AgentScriptExecution;

namespace BelraLia.Client.Service.Helpers
{
    /// <summary>
    /// Turns script parameters into a PowerShell argument string, in either -File style
    /// (name:value) or command style (name value).
    /// </summary>
    public static class PowerShellParameterHelper
    {
        public static string BuildParameterString(IEnumerable<ScriptExecutionParameterDTO>? parameters, bool useCommandMode = false)
        {
            // Null or empty input yields an empty string rather than null.
            if (parameters == null || !parameters.Any())
            {
                return string.Empty;
            }

            // Process parameters and build the PowerShell parameter string
            var paramStrings = parameters.Select(param =>
            {
                var name = param.Name;
                // Type names match in lower case, and a missing type is handled as a string.
                var rawType = param.ParameterType?.ToLower() ?? "string";
                var rawValue = param.Value?.Trim() ?? string.Empty;

                // Handle arrays first (applies to all parameter types)
                if (param.IsArray)
                {
                    // The array flag takes precedence over the declared type.
                    return useCommandMode
                        ? FormatArrayParameterCommandMode(name, rawValue)
                        : FormatArrayParameter(name, rawValue);
                }

                return rawType switch
                {
                    "string" => useCommandMode 
                        ? $"-{name} '{EscapePowerShellCommandString(rawValue)}'" 
                        : $"-{name}:\"{EscapePowerShellString(rawValue)}\"",
                        
                    "switch" => rawValue.Equals("true", StringComparison.OrdinalIgnoreCase)
                        ? $"-{name}"
                        : string.Empty,
                        
                    "bool" => useCommandMode 
                        ? $"-{name} ${rawValue.Equals("true", StringComparison.OrdinalIgnoreCase).ToString().ToLower()}"
                        : $"-{name}:${rawValue.Equals("true", StringComparison.OrdinalIgnoreCase).ToString().ToLower()}",
                        
                    "int" => int.TryParse(rawValue, out _) ? $"-{name}:{rawValue}" : string.Empty,
                    
                    "long" => long.TryParse(rawValue, out _) ? $"-{name}:{rawValue}" : string.Empty,
                    
                    "double" => double.TryParse(rawValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var doubleValue) 
                        ? $"-{name}:{doubleValue.ToString(CultureInfo.InvariantCulture)}" : string.Empty,
                        
                    "decimal" => decimal.TryParse(rawValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var decimalValue) 
                        ? $"-{name}:{decimalValue.ToString(CultureInfo.InvariantCulture)}" : string.Empty,
                        
                    "datetime" => useCommandMode 
                        ? $"-{name} \"{EscapePowerShellString(rawValue)}\""
                        : $"-{name}:\"{EscapePowerShellString(rawValue)}\"",

                    _ => useCommandMode 
                        ? $"-{name} '{EscapePowerShellCommandString(rawValue)}'"
                        : $"-{name}:\"{EscapePowerShellString(rawValue)}\""
                };
            });

            // Combine and filter out empty strings
            return string.Join(" ", paramStrings.Where(p => !string.IsNullOrEmpty(p)));
        }

        /// <summary>
        /// Escapes a PowerShell command string by doubling single quotes.
        /// This is used to prevent breaking the command string when parameters contain single quotes.
        /// </summary>
        private static string EscapePowerShellCommandString(string value)
        {
            // In PowerShell, to escape a single quote within a single-quoted string, you double it
            // (PowerShell also treats the typographic single quotes as quote characters)
            var builder = new StringBuilder(value.Length);
            // Each quote character is written twice, e.g. O'Neil becomes O''Neil inside single
            // quotes.
            foreach (var c in value)
            {
                if (c is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B')
                {
                    builder.Append(c);
                }
                builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Items are split on every comma with no escaping, so values cannot contain commas; an
        /// empty value gives one empty item, e.g. "" becomes ("").
        /// </summary>
        private static string FormatArrayParameter(string key, string value)
        {
            // Process array items: split by comma and wrap each item in double quotes
            var arrayItems = value.Split(',')
                                .Select(item => $"\"{EscapePowerShellString(item.Trim())}\"");
            
            // Join items and wrap the entire array in parentheses with a leading dash
            return $"-{key} ({string.Join(",", arrayItems)})";
        }

        /// <summary>
        /// Same splitting as the double-quoted form, but single-quoted so no variables are
        /// expanded.
        /// </summary>
        private static string FormatArrayParameterCommandMode(string key, string value)
        {
            // Process array items: split by comma and wrap each item in single quotes
            var arrayItems = value.Split(',')
                                .Select(item => $"'{EscapePowerShellCommandString(item.Trim())}'");
            
            // Join items and wrap the entire array in parentheses with a leading dash
            return $"-{key} ({string.Join(",", arrayItems)})";
        }

        /// <summary>
        /// A backtick is placed before each special character, e.g. a$b becomes a`$b.
        /// </summary>
        private static string EscapePowerShellString(string value)
        {
            // Escape characters that are special inside a double-quoted PowerShell string:
            // the backtick escape character, variable/subexpression markers and double quotes
            var builder = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                if (c is '`' or '$' or '"' or '\u201C' or '\u201D' or '\u201E')
                {
                    builder.Append('`');
                }
                builder.Append(c);
            }
            return builder.ToString();
        }
    }
}
