// Stand-in for the ToolBox.Bridge package (ShellConfigurator, BridgeSystem, Response):
// runs a command in a shell and hands back its standard output.
using System.Diagnostics;

namespace ToolBox.Bridge;

/// <summary>The shell that a <see cref="ShellConfigurator"/> runs commands in.</summary>
public enum BridgeSystem
{
    /// <summary>bash (bash -c).</summary>
    Bash
}

/// <summary>What a command gave back.</summary>
public class Response
{
    /// <summary>The command's standard output, read to the end.</summary>
    public string stdout { get; set; } = "";
}

/// <summary>Runs commands in the chosen shell.</summary>
public class ShellConfigurator
{
    /// <summary>Runs commands in <paramref name="system"/> (bash is the only one).</summary>
    public ShellConfigurator(BridgeSystem system)
    {
    }

    /// <summary>Runs <paramref name="command"/> with bash -c and waits for it to end.</summary>
    public Response Term(string command)
    {
        var psi = new ProcessStartInfo("bash") { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add(command);

        using var process = Process.Start(psi)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        return new Response { stdout = output };
    }
}
