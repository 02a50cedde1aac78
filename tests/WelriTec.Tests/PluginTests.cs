/*
 * Loads WelriTec through the example host's Load and Main and checks the result: the commands and
 * menu read from markup, and the Vulcan select command with and without a project folder.
 * RunExample captures what Main prints by swapping Console.Out for a StringWriter.
 */
using System;
using System.IO;
using System.Linq;
using Pribevel.PribevelPlugin;
using Xunit;

public class PluginTests
{
    private static string RunExample(params string[] args)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Program.Main(args);
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    [Fact]
    public void PluginLoadsWithItsCommandsAndMenuFromTheMarkup()
    {
        WelriTec plugin = Program.Load(null);

        Assert.Equal(
            new[] { "PribevelOpenLastSelectionUrl", "PribevelSupportMessage", "PribevelVulcanSelect", "RaiseSettings", "RunPribevelHomePage" },
            plugin.CommandManager.Commands.Values.Select(command => command.Method).OrderBy(method => method));
        // ExecuteCommand finds each method by name with GetMethod, so a markup Method with no
        // matching public method would fail only when the command runs.
        Assert.All(plugin.CommandManager.Commands.Values, command => Assert.NotNull(typeof(WelriTec).GetMethod(command.Method)));
        Assert.Equal(5, plugin.MenuManager.Items.Count);
    }

    [Fact]
    public void VulcanSelectInAProjectRunsTheShippedScript()
    {
        string output = RunExample("WelriTec.PribevelVulcanSelect", Path.GetTempPath());

        Assert.Contains(Path.Combine("Scripts", "pribevel.lava") + " to Vulcan", output);
        Assert.DoesNotContain("[Warning]", output);
    }

    [Fact]
    public void VulcanSelectWithoutAProjectWarns()
    {
        Assert.Contains("[Warning] Vulcan project not detected", RunExample("WelriTec.PribevelVulcanSelect"));
    }
}
