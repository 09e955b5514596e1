/*
 * Helpers that build throwaway inputs from the shipped sample files: definition and Spitalliste
 * texts with one value rewritten, fresh temp folders, gzip .dat files, and zips whose entries
 * follow the same .dat rule. Nothing is deleted afterwards, so every folder gets its own GUID
 * name.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace splg.Tests;

/// <summary>
/// Folders, gzip files and zips that the tests fill with the shipped data.
/// </summary>
static class Files
{
    public static string Definition(string defversion)
    {
        // The match needs the exact spacing of the shipped file, or the text comes back unchanged
        // and keeps A_2023.
        return File.ReadAllText(Paths.Of("data/definitions/splg_A_2023_1.json"))
            .Replace("\"defversion\": \"A_2023\"", "\"defversion\": \"" + defversion + "\"");
    }

    public static string Spitalliste(string canton)
    {
        // Every quoted "ZH" in the file is replaced, not only the canton field.
        return File.ReadAllText(Paths.Of("data/spitallisten/spitalliste_A_2023_12345_ZH.json"))
            .Replace("\"ZH\"", "\"" + canton + "\"");
    }

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "splg-" + Guid.NewGuid());
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Writes the text as is, or gzip-compressed for names ending in ".dat".
    /// </summary>
    public static void Write(Stream strm, string name, string text)
    {
        // A GZipStream created without leaveOpen disposes strm along with itself. Callers
        // therefore pass streams they no longer need, such as File.Create results and zip entry
        // streams.
        using (Stream s = name.EndsWith(".dat") ? new GZipStream(strm, CompressionMode.Compress) : strm)
        {
            s.Write(Encoding.UTF8.GetBytes(text));
        }
    }

    public static string Zip(params (string name, string text)[] entries)
    {
        string zip = Path.Combine(TempDir(), "data.zip");
        // The archive must be disposed before the path is returned, because the central directory
        // is written only then.
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in entries)
            {
                // Write disposes the entry stream, which Create mode needs before it can open the
                // next entry.
                Write(archive.CreateEntry(name).Open(), name, text);
            }
        }
        return zip;
    }
}
