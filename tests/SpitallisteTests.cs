/*
 * Checks how Spitalliste answers list status and mandate questions for a site, canton and group.
 * The lists come from the shipped JSON list, a semicolon-separated legacy .dat file, folders and
 * zips through Configurator, and lists declared in code. An optional date limits a mandate to its
 * validity period.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace splg.Tests;

public class SpitallisteTests
{
    /// <summary>
    /// A mandate that holds in August but not in March shows that its date limit is applied.
    /// </summary>
    private static readonly DateOnly Maerz = new DateOnly(2023, 3, 1);
    private static readonly DateOnly August = new DateOnly(2023, 8, 1);

    [Fact]
    public void JsonListGivesMandatesWithinTheirDates()
    {
        Spitalliste sl = Spitalliste.Load(Paths.Of("data/spitallisten/spitalliste_A_2023_12345_ZH.json"), Bereich.Akutsomatik, 2023);

        // A list exists only for the canton it belongs to; the same site seen from BE has none.
        Assert.Equal(ListState.LOCAL_LIST_EXISTS, sl.GetStatus("12345", "8000", "ZH"));
        Assert.Equal(ListState.NO_LIST_EXISTS, sl.GetStatus("12345", "8000", "BE"));
        Assert.True(sl.HasLA("12345", "8000", "", "ZH", "HER1", August));
        Assert.False(sl.HasLA("12345", "8000", "", "ZH", "HER1", Maerz));
        // no BPE in the list: BPN covers every BP group and NLG, but no other group
        Assert.True(sl.HasLA("12345", "8000", "", "ZH", "BPE"));
        Assert.True(sl.HasLA("12345", "8000", "", "ZH", "NLG"));
        Assert.False(sl.HasLA("12345", "8000", "", "ZH", "GEF1"));

        // the same site once more keeps the burnr-only fallback
        sl.LoadAdditional(Paths.Of("data/spitallisten/spitalliste_A_2023_12345_ZH.json"));
        Assert.True(sl.HasLA("12345", "", "", "ZH", "HER1", August));
    }

    [Fact]
    public void LegacyListGivesReferenceSitesAndDatedEntries()
    {
        string file = Path.Combine(Files.TempDir(), "Spitalliste01_2023.1.dat");
        // Latin-1 text split on ';'. The blank line is skipped, and the repeated 67890 line adds
        // no second site, as standorte shows.
        File.WriteAllText(file, "54321;3063-3065;1;BE;BPE;X-0107-3112\n\n67890;8400;0;ZH;BP\n67890;8400;0;ZH;BP\n", Encoding.Latin1);
        // The 2019 passed in is replaced by the 2023 from the file name, as sl.year shows.
        Spitalliste sl = Spitalliste.Load(file, Bereich.Psychiatrie, 2019);

        Assert.Equal(2023, sl.year);
        // With 1 in its third field, 54321 reports REFERENCE_LIST_EXISTS for a ZH patient even
        // though its list canton is BE. 67890 has 0 and reports LOCAL_LIST_EXISTS only for ZH.
        Assert.Equal(ListState.REFERENCE_LIST_EXISTS, sl.GetStatus("54321", "3063", "3065", "ZH"));
        Assert.Equal(ListState.LOCAL_LIST_EXISTS, sl.GetStatus("67890", "8400", "ZH"));
        Assert.Equal(ListState.NO_LIST_EXISTS, sl.GetStatus("67890", "8400", "BE"));
        // The last field yields group X with a validity period that admits August but not March.
        Assert.True(sl.HasLA("54321", "3063", "3065", "ZH", "X", August));
        Assert.False(sl.HasLA("54321", "3063", "3065", "ZH", "X", Maerz));
        // 67890 is found by burnr alone with empty fields, and with no date given the mandate
        // holds.
        Assert.True(sl.HasLA("67890", "", "", "ZH", "BP"));
        Assert.Equal(new[] { "54321_3063-3065", "67890_8400" }, sl.standorte);
    }

    [Fact]
    public void FolderGivesTheListsOfTheCanton()
    {
        Configurator configurator = Configurator.Create().WithSpitallistenDir(Paths.Of("data/spitallisten"));

        // Without a canton, every list of the release is found; with a canton, only the files for
        // that canton.
        Assert.Single(configurator.FindSpitallisten("A_2023").filenames);
        Assert.Single(configurator.FindSpitallisten("A_2023_ZH").filenames);
        Assert.Empty(configurator.FindSpitallisten("A_2023_BE").filenames);
        Assert.Empty(configurator.FindSpitallisten("A_2024").filenames);
    }

    [Fact]
    public void ZipGivesTheFirstMatchingEntry()
    {
        string zip = Files.Zip(("spitalliste_A_2023_12345_ZH.json", Files.Spitalliste("ZH")),
                               ("spitalliste_A_2023_12345_BE.dat", Files.Spitalliste("BE")));
        Configurator configurator = Configurator.Create().WithSpitallistenDir(zip);

        Spitalliste be = configurator.FindSpitallisten(Bereich.Akutsomatik, 2023, "BE");
        Assert.Equal(ListState.LOCAL_LIST_EXISTS, be.GetStatus("12345", "8000", "BE"));
        // Only the first entry matching the release is loaded, so filenames names the ZH file
        // alone.
        Spitalliste all = configurator.FindSpitallisten(Bereich.Akutsomatik, 2023);
        Assert.Equal(new[] { "spitalliste_A_2023_12345_ZH.json" }, all.filenames);
    }

    [Fact]
    public void ListsGivenInCodeAreFound()
    {
        // Each call adds one site: area, year, burnr, plz, an empty field, the reference flag, the
        // canton and its groups.
        Configurator configurator = Configurator.Create()
            .WithSpitalliste(Bereich.Akutsomatik, 2023, "12345", "8000", "", false, "ZH", "BP", "HER1")
            .WithSpitalliste(Bereich.Akutsomatik, 2023, "54321", "3063", "", true, "BE", "BPE");

        Spitalliste sl = configurator.FindSpitallisten(Bereich.Akutsomatik, 2023);
        Assert.Equal(ListState.LOCAL_LIST_EXISTS, sl.GetStatus("12345", "8000", "ZH"));
        Assert.Equal(ListState.REFERENCE_LIST_EXISTS, sl.GetStatus("54321", "3063", "ZH"));
        Assert.True(sl.HasLA("12345", "8000", "", "ZH", "HER1"));
        // BP on the list also answers BPE for 12345.
        Assert.True(sl.HasLA("12345", "8000", "", "ZH", "BPE"));
        // A reference site with only BPE gets no NLG.
        Assert.False(sl.HasLA("54321", "3063", "", "ZH", "NLG"));

        Spitalliste zh = configurator.FindSpitallisten(Bereich.Akutsomatik, 2023, "ZH");
        // Only ZH sites remain. Each enumerates as burnr, plz, the empty field, the canton and the
        // flag 0 joined by underscores, giving 12345_8000__ZH_0.
        Assert.Equal(new[] { "12345_8000__ZH_0" }, zh.Cast<string>());
    }
}
