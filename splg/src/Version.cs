/*
 * Reads the executing assembly's file version and splits it into numeric parts. When no version is
 * available, it returns "---" as the string and 0 for each part.
 */
using System;
using System.Reflection;
using System.Diagnostics;

namespace splg;

public class Version
{
    /// <summary>
    /// Get version number
    /// </summary>
    /// <returns></returns>
    public static string Get()
    {
        Assembly? assembly = Assembly.GetExecutingAssembly();
        FileVersionInfo? info = FileVersionInfo.GetVersionInfo(assembly.Location);
        // Falls back to "---" when the version info has no file version.
        return info?.FileVersion ?? "---";
    }

    public static int GetMajor ()
    {
        return GetPart(0);
    }

    public static int GetMinor ()
    {
        return GetPart(1);
    }

    public static int GetBuild ()
    {
        return GetPart(2);
    }

    private static int GetPart (int part)
    {
        // Only the first three dot-separated parts can be requested.
        if (part < 0 || part > 2) throw new Exception("part must be between 0 and 2");
        string v = Get();
        if (v == "---") return 0;
        return int.Parse(v.Split(".")[part]);
    }
}
