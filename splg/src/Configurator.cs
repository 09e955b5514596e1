using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace splg
{
  /// <summary>
  /// Configurator is used to locate spitalliste and definition files.
  /// </summary>
  public class Configurator
  {
    /// <summary>
    /// Each entry is a folder or a zip file path; FindSpitallisten reads all zip paths first, then
    /// all folder paths, in the order they were added.
    /// </summary>
    List<string> sldirs = new List<string>();
    /// <summary>
    /// Keyed by Slkey; values are the service-group codes for that site. Registering the same key
    /// again replaces the earlier list.
    /// </summary>
    Dictionary<string, List<string>> sls = new Dictionary<string, List<string>>();
    private string defdir;

    /// <summary>
    /// Create a Configurator instance.<br/>
    /// The instance is configured with additional parameters.
    /// </summary>
    /// <seealso cref="WithDefinitionsDir" />
    /// <seealso cref="WithSpitallistenDir" />
    /// <seealso cref="WithSpitalliste" />
    /// <example>
    /// new Configurator().WithDefinitionsDir("path/to/zipfile.zip").WithSpitallistenDir("path/to/some/dir")
    /// </example>
    public static Configurator Create()
    {
      return new Configurator();
    }

    /// <summary>
    /// Configures the directory or zip with the path names <see cref="SplgDefinition" />.
    /// </summary>
    /// <param name="defdir">Path to the directory or zip file</param>
    public Configurator WithDefinitionsDir(string defdir)
    {
      this.defdir = defdir;
      return this;
    }

    /// <summary>
    /// Configures the directory or zip with the additional Spitallisten.
    /// </summary>
    /// <param name="sldir">Path to the directory or zip file</param>
    public Configurator WithSpitallistenDir(string sldir)
    {
      sldirs.Add(sldir);
      return this;
    }

    /// <summary>
    /// Configures a spitalliste definition
    /// </summary>
    public Configurator WithSpitalliste(Bereich bereich, int year, string burnr, string plz, string standort, bool reference, string canton, params string[] splgs)
    {
      string key = Slkey(bereich, year, burnr, plz, standort, canton, reference);
      sls[key] = new List<string>(splgs);
      return this;
    }

    /// <summary>
    /// Field order is relied on by FindSpitallisten, which splits on '_' and reads index 0 as area,
    /// 1 as year, 2 to 4 as burnr/plz/standort, 5 as canton, 6 as the reference flag. Values
    /// containing '_' shift these indices.
    /// </summary>
    private string Slkey(Bereich bereich, int year, string burnr, string plz, string standort, string kanton, bool referenz)
    {
      // Example: Akutsomatik, 2023, "12345", "8000", "", "ZH", false gives
      // "Akutsomatik_2023_12345_8000__ZH_0".
      return bereich.ToString() + "_" + year + "_" + burnr + "_" + plz + "_" + standort + "_" + kanton + "_" + (referenz ? "1" : "0");
    }

    /// <summary>
    /// Find all <see cref="Spitalliste" /> for a given version code.<br/>
    /// The version code is explained in <see cref="FindDefinition(string)" />.
    /// </summary>
    /// <exception cref="Exception">If the release or version could not be read</exception>
    /// <see cref="FindDefinition(string)" />
    public Spitalliste FindSpitallisten(string slversion)
    {
      // Expected form is area_year or area_year_canton, e.g. "A_2023" or "A_2023_ZH"; any other
      // part count is rejected below.
      string[] slp = slversion.Split('_');
      if (slp.Length < 2) throw new Exception("Invalid slversion " + slversion);

      // Bereich
      Bereich bereich;
      switch (slp[0])
      {
        case "A":
          bereich = Bereich.Akutsomatik;
          break;
        case "P":
          bereich = Bereich.Psychiatrie;
          break;
        case "R":
          bereich = Bereich.Rehabilitation;
          break;
        default:
          throw new Exception("Invalid slversion " + slversion);
      }

      // Year
      int year;
      try
      {
        year = int.Parse(slp[1]);
      }
      catch (Exception)
      {
        throw new Exception("Invalid slversion " + slversion);
      }
      // Years outside 2012 to 2099 are treated as malformed codes, not as years without data.
      if (year < 2012 || 2099 < year)
      {
        throw new Exception("Invalid slversion " + slversion);
      }

      // Suffix?
      if (slp.Length == 2)
      {
        return FindSpitallisten(bereich, year);
      }
      else if (slp.Length == 3)
      {
        return FindSpitallisten(bereich, year, slp[2]);
      }
      else
      {
        throw new Exception("Invalid slversion " + slversion);
      }
    }

    /// <summary>
    /// Find a <see cref="Spitalliste" /> for a given year and scope.<br/>
    /// </summary>
    /// <returns>SplgDefinition or null, if no matching definition was found</returns>
    public Spitalliste FindSpitallisten(Bereich bereich, int year)
    {
      // An empty canton disables the canton filter in MatchingFilenameSL and in the dictionary
      // pass.
      return FindSpitallisten(bereich, year, "");
    }

    /// <summary>
    /// Matches zip entry names for Spitallisten.
    /// </summary>
    public bool MatchingFilenameSL(Bereich bereich, int year, string kanton, string filename)
    {
      // This filtering is not strict.
      // Perhaps there will be other sl files e.g. listing burnrs per location
      // or others. The Spitallisten loader will not complain about those.

      string name = Path.GetFileNameWithoutExtension(filename);
      string extension = Path.GetExtension(filename);
      // Definition files share the folders and zips with hospital lists, so names starting with
      // "splg" are excluded here.
      if (name.ToLower().StartsWith("splg")) return false;
      if (extension != ".json" && extension != ".dat") return false;

      // The prefix is optional and checked case-insensitively, but the remaining area letter and
      // canton are compared case-sensitively.
      if (name.ToLower().StartsWith("spitalliste_"))
      {
        name = name.Substring("spitalliste_".Length);
      }
      else if (name.ToLower().StartsWith("spitallisten_"))
      {
        name = name.Substring("spitallisten_".Length);
      }
      else if (name.ToLower().StartsWith("sl_"))
      {
        name = name.Substring("sl_".Length);
      }

      string[] parts = name.Split('_');
      // After the prefix is removed, at least area, year, burnr and canton are required, e.g.
      // "A_2023_12345_ZH".
      if (parts.Length < 4)
      {
        return false;
      }

      var selectBereich = parts[0];
      // The area is compared by its first letter only, so the file uses "A", "P" or "R".
      if (selectBereich != bereich.ToString().Substring(0, 1)) // A/P/R
      {
        return false;
      }

      var selectYear = ParseIntOptional(parts[1]);
      if (selectYear is null)
      {
        return false;
      }

      if (selectYear != year)
      {
        return false;
      }

      // The burnr must be numeric for a match, but its value is not checked.
      var selectBurnr = ParseIntOptional(parts[2]);
      if (selectBurnr is null)
      {
        return false;
      }

      if (kanton != "")
      {
        string selectKanton = parts[3];
        if (kanton != selectKanton)
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Find a <see cref="Spitalliste" /> for a given year, scope and canton.<br/>
    /// If kanton is the empty string, all spitallisten are selected.
    /// </summary>
    /// <returns>SplgDefinition or null, if no matching definition was found</returns>
    public virtual Spitalliste FindSpitallisten(Bereich bereich, int year, string kanton)
    {

      // load all zip-files with matching entries
      Spitalliste sl = new Spitalliste();
      // The result is never null; when nothing matches, it holds only area and year.
      sl.bereich = bereich;
      sl.year = year;

      foreach (var sldir in sldirs)
      {
        if (File.Exists(sldir))
        {
          using (ZipArchive archive = ZipFile.OpenRead(sldir))
          {
            foreach (ZipArchiveEntry e in archive.Entries)
            {
              // An entry that does not match is skipped before it is opened.
              if (!MatchingFilenameSL(bereich, year, kanton, e.FullName)) { continue; }

              using (var stream = e.Open())
              {
                try
                {
                  if (e.FullName.EndsWith(".dat"))
                  {
                    // ".dat" entries are gzip-compressed JSON; ".json" entries are read as they
                    // are.
                    sl.LoadAdditional(new StreamReader(new GZipStream(stream, CompressionMode.Decompress), Encoding.UTF8), e.FullName);
                  }
                  else
                  {
                    sl.LoadAdditional(new StreamReader(stream, Encoding.UTF8), e.FullName);
                  }
                }
                catch (Exception ex)
                {
                  // Any load failure is written to the console and swallowed, so one bad entry
                  // does not abort the search.
                  Console.Out.WriteLine(ex); // log
                }
                // Only the first matching entry of each zip is loaded, whether it loaded or
                // failed; other matches in that archive are ignored.
                break; // don't search any further
              }
            }
          }
        }
      } // foreach

      // Load each matching file in directory
      foreach (var sldir in sldirs)
      {
        if (Directory.Exists(sldir))
        {
          // Unlike in zips, every matching file in a folder is loaded.
          foreach (var filepath in Directory.GetFiles(sldir))
          {
            if (!MatchingFilenameSL(bereich, year, kanton, filepath))
            {
              continue;
            }

            try
            {
              sl.LoadAdditional(filepath);
            }
            catch (IOException ex)
            {
              Console.Out.WriteLine(ex); // log
            }
          }
        }
      }

      // Load all entries from dictionary
      foreach (var sled in sls.Keys)
      {
        string[] parts = sled.Split('_');
        if (parts[0] != bereich.ToString()) continue;
        // Every key here comes from Slkey, so index 1 is always the int written there.
        if (int.Parse(parts[1]) != year) continue;
        if (kanton != "")
        {
          if (parts[5] != kanton) continue;
        }

        bool bpsfound = false;
        // Site key burnr_plz_standort_canton_referenz as in Spitalliste, e.g. "12345_8000__ZH_0"
        // when standort is empty.
        string ik = parts[2] + "_" + parts[3] + "_" + parts[4] + "_" + parts[5] + "_" + parts[6];

        List<string> las = sls[sled];
        foreach (var la in las)
        {
          sl.AddLA(ik, la);
          if (la == "BPE") bpsfound = true;
        }

        // An acute-care site without "BPE" in its list always gets "BPN" added as well.
        if (!bpsfound && bereich == Bereich.Akutsomatik)
        {
          sl.AddLA(ik, "BPN");
        }

        if (!sl.spitaeler.Contains(parts[2]))
        {
          sl.spitaeler.Add(parts[2]);
        }

        // The empty-standort segment is left out here, e.g. "12345_8000", unlike the key in ik.
        string standort = parts[2] + "_" + parts[3];
        if (parts[4].Length > 0)
        {
          standort += "_" + parts[4];
        }

        if (!sl.standorte.Contains(standort))
        {
          sl.standorte.Add(standort);
        }
      }

      return sl;
    }

    /// <summary>
    /// Find the most recent <see cref="SplgDefinition" /> for a given release variant, version and suffix.<br/>
    /// </summary>
    /// <param name="release">Release variant, eg R_2023_v1, A_2022, P_2024_v4test</param>
    /// <returns>SplgDefinition or null, if no matching definition was found</returns>
    /// <exception cref="Exception">If the release could not be parsed</exception>
    public SplgDefinition FindDefinition(string release)
    {
      string[] tokens = release.Split('_');
      // Same grammar as FindSpitallisten, but the third part is a definition suffix such as "v1"
      // or "v4test".
      if (tokens.Length < 2) throw new Exception("Invalid release " + release);

      // Bereich
      Bereich bereich;
      switch (tokens[0])
      {
        case "A":
          bereich = Bereich.Akutsomatik;
          break;
        case "P":
          bereich = Bereich.Psychiatrie;
          break;
        case "R":
          bereich = Bereich.Rehabilitation;
          break;
        default:
          throw new Exception("Invalid release " + release);
      }

      // Year
      int year;
      try
      {
        year = int.Parse(tokens[1]);
      }
      catch (Exception)
      {
        throw new Exception("Invalid release " + release);
      }
      if (year < 2012 || 2099 < year)
      {
        throw new Exception("Invalid release " + release);
      }
      if (tokens.Length == 2)
      {
        return FindDefinition(bereich, year);
      }
      else if (tokens.Length == 3)
      {
        return FindDefinition(bereich, year, tokens[2]);
      }
      else
      {
        throw new Exception("Invalid release " + release);
      }
    }

    /// <summary>
    /// Find a <see cref="SplgDefinition" /> for a given year and suffix.
    /// </summary>
    /// <param name="year">2023</param>
    /// <returns>SplgDefinition or null, if no matching definition was found</returns>
    public SplgDefinition FindDefinition(Bereich bereich, int year)
    {
      return FindDefinition(bereich, year, "");
    }

    /// <summary>
    /// Matches zip entry names for splg definition files.
    /// </summary>
    public bool MatchingFilenameDef(Bereich bereich, int year, string suffix, string filename)
    {
      string name = Path.GetFileNameWithoutExtension(filename);
      string extension = Path.GetExtension(filename);
      // The exclusion is the mirror of MatchingFilenameSL: hospital-list names are skipped when
      // definitions are searched.
      if (name.ToLower().StartsWith("spitalliste")) return false;
      if (extension != ".json" && extension != ".dat") return false;

      // splg_[A|P|R]_[year]_[definitionsversion]_[golive|_test]
      if (name.StartsWith("splg_"))
      {
        name = name.Substring("splg_".Length);
      }
      else if (name.StartsWith("def_"))
      {
        name = name.Substring("def_".Length);
      }

      string[] parts = name.Split('_');
      // Expects area, year and numeric version, e.g. "A_2023_3" or "A_2023_3_test".
      if (parts.Length < 3)
      {
        return false;
      }

      var selectBereich = parts[0];
      if (selectBereich != bereich.ToString().Substring(0, 1)) // A/P/R
      {
        return false;
      }

      var selectYear = ParseIntOptional(parts[1]);
      if (selectYear is null)
      {
        return false;
      }

      if (selectYear != year)
      {
        return false;
      }

      var selectVersion = ParseIntOptional(parts[2]);
      if (selectVersion is null)
      {
        return false;
      }

      string fsuffix = "";
      if (parts.Length >= 4)
      {
        fsuffix = parts[3];
      }

      // The suffix must match exactly: an empty suffix selects only files with no fourth part.
      if (suffix != fsuffix)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Find a <see cref="SplgDefinition" /> for a given year and suffix.<br/>
    /// The suffix typically refers to testing definitions or versions explicitly designed to be used in a
    /// specific test release.
    /// The version code is explained in <see cref="FindDefinition(string)" />.
    /// </summary>
    /// <returns>SplgDefinition or null, if no matching definition was found</returns>
    public virtual SplgDefinition FindDefinition(Bereich bereich, int year, string suffix)
    {
      // With no definitions path configured there is nothing to search, so the result is null
      // rather than an error.
      if (defdir is null)
      {
        return null;
      }

      if (Directory.Exists(defdir))
      {
        // Select file with highest version
        // Ignore all that don't match...

        // splg_[A|P|R]_[year]_[definitionsversion]_[golive|_test]

        string maxfile = null;
        // The version starts at 0, so a file with version 0 or less is never selected; with equal
        // versions the first file listed is kept.
        int maxversion = 0;

        foreach (var filepath in Directory.GetFiles(defdir))
        {
          if (!MatchingFilenameDef(bereich, year, suffix, filepath))
          {
            continue;
          }

          // See if version is greater
          int version = GetDefVersion(filepath);
          if (version > maxversion)
          {
            maxfile = filepath;
            maxversion = version;
          }
        }

        if (maxfile != null)
        {
          try
          {
            return SplgDefinition.Load(maxfile);
          }
          catch (Exception ex)
          {
            Console.Out.WriteLine(ex); // log
            return null;
          }
        }
        else
        {
          return null;
        }
      }
      else
      {
        // A path that is not a folder is opened as a zip; a missing path makes OpenRead throw.
        using (ZipArchive archive = ZipFile.OpenRead(defdir))
        {
          foreach (ZipArchiveEntry e in archive.Entries)
          {
            // Unlike the folder branch, the zip branch returns the first match in entry order, not
            // the highest version.
            if (MatchingFilenameDef(bereich, year, suffix, e.FullName))
            {
              using (var stream = e.Open())
              {
                try
                {
                  if (e.FullName.EndsWith(".dat"))
                  {
                    return SplgDefinition.Load(new StreamReader(new GZipStream(stream, CompressionMode.Decompress), Encoding.UTF8));
                  }
                  else
                  {
                    return SplgDefinition.Load(new StreamReader(stream, Encoding.UTF8));
                  }
                }
                catch (Exception ex)
                {
                  Console.Out.WriteLine(ex); // log
                  return null;
                }
              }
            }
          }
          return null;
        }
      }
    }

    /// <summary>
    /// Parse int.
    /// </summary>
    private int? ParseIntOptional(string s)
    {
      try
      {
        return int.Parse(s);
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>
    /// Name parsing is the same as in MatchingFilenameDef; callers must pass only names that
    /// matched, or parts[2] may be out of range.
    /// </summary>
    private int GetDefVersion(string filename)
    {
      string name = Path.GetFileNameWithoutExtension(filename);
      string extension = Path.GetExtension(filename);

      // splg_[A|P|R]_[year]_[definitionsversion]_[golive|_test]
      if (name.StartsWith("splg_"))
      {
        name = name.Substring("splg_".Length);
      }
      else if (name.StartsWith("def_"))
      {
        name = name.Substring("def_".Length);
      }

      string[] parts = name.Split('_');
      return ParseIntOptional(parts[2]).GetValueOrDefault();
    }
  }
}
