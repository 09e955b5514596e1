using System;
using System.IO;

namespace splg.Tests;

/// <summary>
/// Paths of the checkout's files: the data folders and the stand-in licence.
/// </summary>
static class Paths
{
    public static readonly string Root = FindRoot();

    public static string Of(string relative)
    {
        return Path.Combine(Root, relative);
    }

    private static string FindRoot()
    {
        DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "splg.slnx")))
        {
            dir = dir.Parent;
        }
        return dir.FullName;
    }
}
