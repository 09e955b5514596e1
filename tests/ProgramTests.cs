/*
 * Runs the built service.dll in a separate dotnet process and checks what its version and help
 * commands print on standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace splg.Tests;

public class ProgramTests
{
    private static string Run(string cmd)
    {
        // service.dll is expected next to the test assembly, in AppContext.BaseDirectory.
        ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "service.dll") + " " + cmd);
        info.RedirectStandardOutput = true;
        using (Process p = Process.Start(info))
        {
            // All output is read before WaitForExit, so a full pipe cannot block the child
            // process.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    [Fact]
    public void VersionPrintsTheVersion()
    {
        Assert.Equal(Version.Get(), Run("version").Trim());
    }

    [Fact]
    public void HelpPrintsTheUsage()
    {
        Assert.Contains("start <licfile> <defdir> <sldir> [<hostname> <port> <backlog>]", Run("help"));
    }
}
