using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace BelraLia.Shared.Utils.Automation;

public static class AutomationHelper
{
	private static readonly Regex VariablePattern = new(@"\{\{([^{}]+)\}\}", RegexOptions.Compiled);

	/// <summary>
	/// Replaces each {{Name}} whose name is in the dictionary with its value, e.g. "{{Svc}}-x" with
	/// Svc=W3SVC gives "W3SVC-x". Unknown names stay as written; the dictionary's comparer decides
	/// whether the case of a name matters.
	/// </summary>
	[return: NotNullIfNotNull(nameof(template))]
	public static string? ReplaceVariables(string? template, Dictionary<string, string>? variables)
	{
		if (string.IsNullOrEmpty(template) || variables == null || variables.Count == 0)
			return template;

		return VariablePattern.Replace(template, match =>
			variables.TryGetValue(match.Groups[1].Value, out var value) ? value : match.Value);
	}
}
