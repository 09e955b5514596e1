/*
 * Verifies that licence files failing the code check are refused both by GrouperLicense itself and
 * by the Grouper when a release is set, while the licensee and the file location are still read.
 */
using System;
using System.IO;
using Xunit;

namespace splg.Tests;

public class LicenseTests
{
    [Fact]
    public void StandInIsRefusedByTheGrouper()
    {
        Assert.False(new GrouperLicense(Paths.Of("stubs/license.txt")).IsValid(1));

        Grouper grouper = Grouper.Create(Paths.Of("stubs/license.txt"));
        grouper.SetDefdir(Paths.Of("data/definitions"));
        grouper.SetSldir(Paths.Of("data/spitallisten"));
        // The refusal comes from SetRelease, after both data folders are set, not from Create.
        Assert.StartsWith("License not valid", Assert.Throws<Exception>(() => grouper.SetRelease("A_2023")).Message);
    }

    [Fact]
    public void WrongCodeIsRefusedAndTheFileFound()
    {
        string dir = Files.TempDir();
        string file = Path.Combine(dir, "license.txt");
        File.WriteAllText(file, "Testspital\n9 Interne_Lizenz\n2023-01-01 00:00:00\n0000-0000-0000-0000-0000-0000-0000-0000-0000-0000\nModules:\nGrouper_Akutsomatik\n");
        GrouperLicense lic = new GrouperLicense(file);

        // The licensee is read from the first line even though the file fails IsValid.
        Assert.Equal("Testspital", lic.GetLicensee());
        Assert.False(lic.IsValid(1));
        SplgDefinition def = SplgDefinition.Load(Paths.Of("data/definitions/splg_A_2023_1.json"));
        Assert.StartsWith("License not valid", Assert.Throws<Exception>(() => lic.Check(1, Bereich.Akutsomatik, def)).Message);
        // GetLicFile, given only the folder, finds license.txt inside it.
        Assert.Equal(file, GrouperLicense.GetLicFile(dir));
    }
}
