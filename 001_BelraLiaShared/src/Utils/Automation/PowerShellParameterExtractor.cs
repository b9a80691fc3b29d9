using System.Text;
using System.Text.RegularExpressions;
using BelraLia.Shared.DTO.AgentScriptExecution;

namespace BelraLia.Shared.Utils.Automation;

/// <summary>
/// Reads the mandatory parameters that a PowerShell script declares in its param(...) block.
/// </summary>
public static class PowerShellParameterExtractor
{
	private static readonly Regex ParamKeyword = new(@"\bparam\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	private static readonly Regex ParameterAttribute = new(@"\[\s*Parameter\s*\((.*?)\)\s*\]", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
	private static readonly Regex MandatoryArgument = new(@"\bMandatory\b(?:\s*=\s*\$(\w+))?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
	private static readonly Regex VariableName = new(@"\$(\w+)", RegexOptions.Compiled);

	/// <summary>
	/// Lists the mandatory script parameters for which no non-blank value is given (names compared
	/// ignoring case). True when none is missing; a script without a param block has none.
	/// </summary>
	public static bool ValidateMandatoryTaskParameters(
		string scriptData,
		IEnumerable<ScriptExecutionParameterDTO>? parameters,
		out List<string> missingParams)
	{
		var given = (parameters ?? [])
			.Where(p => !string.IsNullOrWhiteSpace(p.Value))
			.Select(p => p.Name)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);

		missingParams = GetMandatoryParameterNames(scriptData ?? string.Empty)
			.Where(name => !given.Contains(name))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();

		return missingParams.Count == 0;
	}

	private static IEnumerable<string> GetMandatoryParameterNames(string scriptData)
	{
		var script = StripComments(scriptData);
		var match = ParamKeyword.Match(script);
		if (!match.Success)
			yield break;

		foreach (var (declaration, topLevel) in SplitDeclarations(script, match.Index + match.Length))
		{
			var name = VariableName.Match(topLevel);
			if (!name.Success)
				continue;

			var mandatory = ParameterAttribute.Matches(declaration)
				.SelectMany(attribute => MandatoryArgument.Matches(attribute.Groups[1].Value))
				.Any(argument => !argument.Groups[1].Success
					|| argument.Groups[1].Value.Equals("true", StringComparison.OrdinalIgnoreCase));

			if (mandatory)
				yield return name.Groups[1].Value;
		}
	}

	/// <summary>
	/// Splits the param block that starts at <paramref name="start"/> (just after its opening
	/// parenthesis) on its top-level commas. Each part comes with its text outside brackets and
	/// quotes, where the variable name stands.
	/// </summary>
	private static List<(string Declaration, string TopLevel)> SplitDeclarations(string script, int start)
	{
		var declarations = new List<(string, string)>();
		var declaration = new StringBuilder();
		var topLevel = new StringBuilder();
		var depth = 0;

		for (var i = start; i < script.Length; i++)
		{
			var c = script[i];
			if (c is '\'' or '"')
			{
				i = AppendQuoted(script, i, declaration);
				continue;
			}

			if (depth == 0 && (c == ',' || c == ')'))
			{
				declarations.Add((declaration.ToString(), topLevel.ToString()));
				declaration.Clear();
				topLevel.Clear();
				if (c == ')')
					break;
				continue;
			}

			declaration.Append(c);
			if (c is '(' or '[' or '{')
				depth++;
			else if (c is ')' or ']' or '}')
				depth--;
			else if (depth == 0)
				topLevel.Append(c);
		}

		return declarations;
	}

	private static string StripComments(string script)
	{
		var result = new StringBuilder(script.Length);

		for (var i = 0; i < script.Length; i++)
		{
			var c = script[i];
			if (c is '\'' or '"')
			{
				i = AppendQuoted(script, i, result);
			}
			else if (c == '<' && i + 1 < script.Length && script[i + 1] == '#')
			{
				var end = script.IndexOf("#>", i + 2, StringComparison.Ordinal);
				i = end < 0 ? script.Length : end + 1;
			}
			else if (c == '#')
			{
				var end = script.IndexOf('\n', i);
				i = end < 0 ? script.Length : end - 1;
			}
			else
			{
				result.Append(c);
			}
		}

		return result.ToString();
	}

	/// <summary>
	/// Appends the quoted string that starts at index <paramref name="i"/> and returns the index of
	/// its closing quote. A backtick escapes the next character inside double quotes.
	/// </summary>
	private static int AppendQuoted(string script, int i, StringBuilder target)
	{
		var quote = script[i];
		target.Append(quote);
		for (i++; i < script.Length; i++)
		{
			target.Append(script[i]);
			if (script[i] == '`' && quote == '"' && i + 1 < script.Length)
				target.Append(script[++i]);
			else if (script[i] == quote)
				break;
		}
		return i;
	}
}
