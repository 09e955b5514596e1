/*
 * Checks how the configurator picks grouping definitions from a folder or a zip, how it rejects
 * malformed release strings, and which group names a loaded definition reports. Every definition
 * is the shipped A_2023 file with only its defversion rewritten, so the defVersion that comes back
 * shows which file was chosen.
 */
using System;
using System.IO;
using Xunit;

namespace splg.Tests;

public class DefinitionTests
{
    [Fact]
    public void FolderGivesTheHighestVersionOfTheSuffix()
    {
        string dir = Files.TempDir();
        // Versions 1 and 2 share the suffix A_2023, and the lookup must return version 2 even
        // though it is a gzip .dat file next to a plain .json file.
        File.WriteAllText(Path.Combine(dir, "splg_A_2023_1.json"), Files.Definition("A_2023_v1"));
        string dat = Path.Combine(dir, "splg_A_2023_2.dat");
        Files.Write(File.Create(dat), dat, Files.Definition("A_2023_v2"));
        // The _test tail forms a separate suffix, so version 3 answers only A_2023_test and never
        // shadows A_2023.
        File.WriteAllText(Path.Combine(dir, "splg_A_2023_3_test.json"), Files.Definition("A_2023_v3test"));
        Configurator configurator = Configurator.Create().WithDefinitionsDir(dir);

        Assert.Equal("A_2023_v2", configurator.FindDefinition("A_2023").defVersion);
        Assert.Equal("A_2023_v3test", configurator.FindDefinition("A_2023_test").defVersion);
        // A well-formed release with no matching file gives null, unlike the malformed releases in
        // InvalidReleasesThrow, which throw.
        Assert.Null(configurator.FindDefinition("A_2024"));
    }

    [Fact]
    public void ZipGivesJsonAndGzipDatEntries()
    {
        string zip = Files.Zip(("splg_A_2023_1.json", Files.Definition("A_2023")), ("splg_A_2024_1.dat", Files.Definition("A_2024")));
        Configurator configurator = Configurator.Create().WithDefinitionsDir(zip);

        Assert.Equal("A_2023", configurator.FindDefinition("A_2023").defVersion);
        Assert.Equal("A_2024", configurator.FindDefinition("A_2024").defVersion);
    }

    [Fact]
    public void InvalidReleasesThrow()
    {
        Configurator configurator = Configurator.Create().WithDefinitionsDir(Paths.Of("data/definitions"));
        // Each string breaks the release in a different place: no year, X instead of A, a
        // non-numeric year, the year 2011, and an extra part after the version.
        foreach (string release in new[] { "A", "X_2023", "A_20x3", "A_2011", "A_2023_v1_x" })
        {
            Assert.StartsWith("Invalid release", Assert.Throws<Exception>(() => configurator.FindDefinition(release)).Message);
        }
    }

    [Fact]
    public void SplgNamesStartWithBPAndFoldWhatDisplaysAsBP()
    {
        SplgDefinition def = SplgDefinition.Load(Paths.Of("data/definitions/splg_A_2023_1.json"));
        Assert.Equal(new[] { "BP", "HER1" }, def.GetSPLGNames());
    }
}
