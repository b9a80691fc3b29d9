using BelraLia.Client.Service.Helpers;
using BelraLia.Shared.DTO.AgentScriptExecution;
using BelraLia.Shared.Utils.Automation;

namespace BelraLia.Tests;

public class AutomationRulesTests
{
    [Fact]
    public void ReplaceVariables_ReplacesKnownNamesAndKeepsTheRest()
    {
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Service"] = "W3SVC", ["Port"] = "443" };

        Assert.Equal("W3SVC on 443, {{Missing}}", AutomationHelper.ReplaceVariables("{{service}} on {{Port}}, {{Missing}}", variables));
        Assert.Equal("{{Service}}", AutomationHelper.ReplaceVariables("{{Service}}", new Dictionary<string, string> { ["service"] = "x" }));
        Assert.Equal("{{Service}}", AutomationHelper.ReplaceVariables("{{Service}}", null));
        Assert.Null(AutomationHelper.ReplaceVariables(null, variables));
    }

    [Fact]
    public void ValidateMandatoryTaskParameters_ListsMandatoryParametersWithoutAValue()
    {
        const string script = """
            # param($NotThis) is a comment, and so is the block below
            <# [Parameter(Mandatory)] $Hidden, #>
            [CmdletBinding()]
            param(
                [Parameter(Mandatory)][string]$Name,
                [Parameter( mandatory = $TRUE, HelpMessage = "Target (host, port)")]
                [ValidateSet('a', 'b')] [string] $Target,
                [Parameter(Mandatory=$false)][int]$Optional = 3,
                [Parameter(Position = 0)][string[]]$Tags = @('x', "y, $z"),
                [Parameter(Mandatory = $true)][switch]$Force
            )
            Write-Output $Name
            """;

        Assert.False(PowerShellParameterExtractor.ValidateMandatoryTaskParameters(script, null, out var missing));
        Assert.Equal(["Name", "Target", "Force"], missing);

        var given = new[]
        {
            new ScriptExecutionParameterDTO { Name = "NAME", Value = "web01" },
            new ScriptExecutionParameterDTO { Name = "Target", Value = "  " },
            new ScriptExecutionParameterDTO { Name = "force", Value = "true" }
        };
        Assert.False(PowerShellParameterExtractor.ValidateMandatoryTaskParameters(script, given, out missing));
        Assert.Equal(["Target"], missing);

        Assert.True(PowerShellParameterExtractor.ValidateMandatoryTaskParameters("Get-Date", null, out missing));
        Assert.Empty(missing);
    }

    [Fact]
    public void BuildParameterString_QuotesValuesAsPowerShellReadsThem()
    {
        var parameters = new List<ScriptExecutionParameterDTO>
        {
            new() { Name = "Name", Value = "O'Neil ‘x’", ParameterType = "String" },
            new() { Name = "Count", Value = "12" },
            new() { Name = "Retries", Value = "many", ParameterType = "int" },
            new() { Name = "Enabled", Value = "TRUE", ParameterType = "bool" },
            new() { Name = "Force", Value = "false", ParameterType = "switch" },
            new() { Name = "Verbose", Value = "true", ParameterType = "switch" },
            new() { Name = "Hosts", Value = "a, b's ,c", ParameterType = "int", IsArray = true }
        };

        Assert.Equal(
            "-Name 'O''Neil ‘‘x’’' -Count '12' -Enabled $true -Verbose -Hosts ('a','b''s','c')",
            PowerShellParameterHelper.BuildParameterString(parameters, useCommandMode: true));
        Assert.Equal(
            "-Name:\"O'Neil ‘x’\" -Count:\"12\" -Enabled:$true -Verbose -Hosts (\"a\",\"b's\",\"c\")",
            PowerShellParameterHelper.BuildParameterString(parameters));
        Assert.Equal(
            "-Path:\"`$HOME`\"\" -Limit:2.5",
            PowerShellParameterHelper.BuildParameterString(
            [
                new() { Name = "Path", Value = "$HOME\"" },
                new() { Name = "Limit", Value = "2.5", ParameterType = "double" }
            ]));
        Assert.Equal(string.Empty, PowerShellParameterHelper.BuildParameterString(null));
    }
}
