/*
 * Holds a hospital list as a dictionary from composite keys (burnr_plz_standort_kanton_referenz)
 * to lists of LA entries, each with a validity date range. One or more JSON or legacy semicolon
 * files can be merged into the same object. Each row is stored under its full key and, when plz or
 * location is set, also under a key with both left empty, so lookups can fall back to it. The
 * first row for a key wins and later duplicates are ignored, so loading order matters. HasLA tries
 * keys from most to least specific, checking the local key before the reference key at each level,
 * then matches entries by name and date. spitaeler and standorte collect the distinct hospital
 * numbers and site strings seen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

namespace splg;

public enum ListState
{
    LOCAL_LIST_EXISTS = 1,
    FOREIGN_LIST_EXISTS = 2,
    REFERENCE_LIST_EXISTS = 3,
    NO_LIST_EXISTS = 9
}

public enum Bereich
{
    Akutsomatik,
    Rehabilitation,
    Psychiatrie
}

public class Spitalliste : IEnumerable<string>
{
    /// <summary>
    /// File names or labels, in the order they were loaded.
    /// </summary>
    public List<string> filenames = new List<string>();
    /// <summary>
    /// Keys are built by Key. Two keys can point to the same list object, because a site-less key
    /// may share the list of its first site.
    /// </summary>
    public Dictionary<string, List<LA>> las = new Dictionary<string, List<LA>>();
    public List<string> spitaeler = new List<string>();
    public List<string> standorte = new List<string>();

    /// <summary>
    /// Each JSON load overwrites bereich and year with values from the file, so the last JSON file
    /// loaded decides them.
    /// </summary>
    public Bereich bereich;
    public int year;

    /// <summary>
    /// Load Spitalliste from file
    /// </summary>
    /// <param name="spitalliste"></param>
    /// <param name="bereich"></param>
    /// <param name="year"></param>
    public static Spitalliste Load (string spitalliste, Bereich bereich, int year)
    {
        List<string> files = new List<string>();
        files.Add(spitalliste);
        return Load(files, bereich, year);
    }

    public static Spitalliste Load (StreamReader reader, Bereich bereich, int year, string filename)
    {
        // The year set here is replaced by the JSON "year", or by 1970 if that key is absent.
        Spitalliste spl = new Spitalliste();
        spl.year = year;
        spl.bereich = bereich;
        spl.filenames.Add(filename);
        spl.FromJSON(new JsonParser(reader).ParseObject());
        return spl;
    }

    /// <summary>
    /// Load Spitalliste from one or more file
    /// </summary>
    /// <param name="spitallisten"></param>
    /// <param name="bereich"></param>
    /// <param name="year"></param>
    public static Spitalliste Load(List<string> spitallisten, Bereich bereich, int year)
    {
        Spitalliste spl = new Spitalliste();
        spl.bereich = bereich;
        spl.year = year;

        foreach (var file in spitallisten) {
            // The extension check is case-insensitive; every other file is parsed as the legacy
            // format.
            if (file.ToLower().EndsWith(".json"))
            {
                spl.FromJSON(file);
            }
            else
            {
                spl.FromLegacy(file);
            }
            // The file name is recorded only after a successful parse, since an exception leaves
            // this loop.
            spl.filenames.Add(file);
        }
        return spl;
    }

    /// <summary>
    /// Add additional spitallisten
    /// </summary>
    /// <param name="spitalliste"></param>
    public void LoadAdditional (string spitalliste)
    {
        // Always parses as JSON, whatever the file's extension.
        FromJSON(spitalliste);
        filenames.Add(spitalliste);
    }

    /// <summary>
    /// Add additional spitallisten from stream
    /// </summary>
    /// <param name="reader"></param>
    /// <param name="filename"></param>
    public void LoadAdditional(StreamReader reader, string filename)
    {
        FromJSON(new JsonParser(reader).ParseObject());
        filenames.Add(filename);
    }

    /// <summary>
    /// Load a file in JSON format
    /// </summary>
    /// <param name="file">Path to the file</param>
    private void FromJSON(string file)
    {
        using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read), Encoding.UTF8))
        {
            FromJSON(new JsonParser(reader).ParseObject());
        }
    }

    /// <summary>
    /// Load from a json playload. E.g. a spitalliste file, or a StreamReader body
    /// </summary>
    /// <param name="obj">A JsonObject</param>
    /// <exception cref="Exception"></exception>
    public void FromJSON (JsonObject obj)
    {
        // A missing "id" reads as "" and is rejected as well.
        if (obj.GetString("id", "") != "spitalliste") {
            throw new Exception("Invalid spitalliste format");
        }

        // A missing or unknown "type" falls back to Akutsomatik.
        switch (obj.GetString("type", "akutsomatik"))
        {
            case "akutsomatik": bereich = Bereich.Akutsomatik; break;
            case "rehabilitation": bereich = Bereich.Rehabilitation; break;
            case "psychiatrie": bereich = Bereich.Psychiatrie; break;
            default: bereich = Bereich.Akutsomatik; break;
        }
        // This year is added to every date below, so it must be set first.
        year = obj.GetInt("year", 1970);
        
        foreach (var jv in obj.GetList("lists")) {
            var item = jv.AsObject();
            string burnr = item.GetString("burnr");
            string plz = item.GetString("plz", "");
            string location = item.GetString("location", "");
            // A row counts as a reference list unless it says otherwise.
            bool reference = item.GetBool("reference", true);
            string canton = item.GetString("canton");

            string key = Key(burnr, plz, location, canton, reference);

            List<LA> entries = new List<LA>();
            bool hasBPE = false;
            foreach (var splg_entry in item.GetList("splgs"))  {
                var e = splg_entry.AsObject();
                string splg = e.GetString("splg");
                // The stored value must end with a dot, like "01.07.". Appending the year 2024
                // gives "01.07.2024", which is parsed as dd.MM.yyyy.
                DateOnly from = DateOnly.ParseExact(e.GetString("valid_from", "01.01.") + year, "dd.MM.yyyy");
                DateOnly to = DateOnly.ParseExact(e.GetString("valid_to", "31.12.") + year, "dd.MM.yyyy");
                entries.Add(new LA(splg, from, to));
                if (splg == "BPE") hasBPE = true;                
            }

            // The site-less key for the same hospital, canton and reference flag. It equals key
            // only when plz and location are both empty.
            string key2 = Key(burnr, "", "", canton, reference);
            if (key2 != key) {
                // The first site stores its own list object under the site-less key, so the BPN
                // added below shows up there too. Once a second distinct site appears, the
                // site-less key is reset to an empty list. HasLA then stops at that key with no
                // match instead of picking one site's list.
                if (!las.ContainsKey(key2)) {
                    las[key2] = entries;
                }
                else if (!las.ContainsKey(key)) {
                    las[key2] = new List<LA>();
                }
            }
            if (!las.ContainsKey(key)) {
                // An Akutsomatik site without BPE gets a year-long BPN entry. This happens only
                // when the key is new, so a duplicate row's entries are dropped.
                if (!hasBPE && bereich == Bereich.Akutsomatik) entries.Add(new LA(this, "BPN"));
                las[key] = entries;
            }
            if (!spitaeler.Contains(burnr)) spitaeler.Add(burnr);
            // Records the site as burnr_plz, with _location added only when a location is given.
            string standort = burnr + "_" + plz;
            if (location != "")  standort += "_" + location;
            if (!standorte.Contains(standort)) standorte.Add(standort);
        }
    }

    /// <summary>
    /// Load a file in legacy format
    /// </summary>
    /// <param name="file"></param>
    private void FromLegacy(string file)
    {
        // Example: "SpitallisteAB_2024.01.dat" gives v "2024.01" and year 2024. If the name does
        // not match, bereich and year keep their values from Load.
        var m = Regex.Match(file, @"Spitalliste(..)_([0-9.]+)\.dat", RegexOptions.IgnoreCase);
        if (m.Success) {
            bereich = Bereich.Akutsomatik;
            string v = m.Groups[2].Value;
            year = int.Parse(v.Substring(0,4));
        }

        // Legacy files are read as Latin-1, not UTF-8.
        using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read), Encoding.Latin1)) {
            string line = reader.ReadLine();
            while (line != null) {
                line = line?.Trim();
                // Blank lines, including lines with only whitespace, are skipped.
                if (line == "") {
                    // skip
                }
                else {
                    // Field order is burnr;plz;reference;canton, then one field per SPLG. A line
                    // with fewer than four fields throws on the missing index.
                    string[] parts = line?.Split(';');
                    string burnr = parts?[0] ?? "";
                    string plz = parts?[1] ?? "";
                    string ort = "";

                    // plz kann auch so aussehen: 3063-3065
                    // dann wird dies als Standortkennung gespeichert
                    if (plz.IndexOf('-') != -1)
                    {
                        string[] p = plz.Split('-');
                        plz = p[0];
                        ort = p[1];
                    }

                    // Only the exact value "1" marks a reference row.
                    bool reference = parts?[2] == "1";
                    string canton = parts?[3] ?? "";
                    
                    // Now parse the SPLG entries with per entry validity
                    List<LA> entries = new List<LA>();
                    bool hasBPE = false;
                    for (int i = 4; i < parts?.Length; ++i)
                    {
                        string entry = parts[i];
                        LA splg = null;
                        // Example: "XYZ-0101-3006" gives SPLG XYZ valid from 01.01. to 30.06. of
                        // the list year. A date part that is not 4 characters long is ignored, so
                        // the full-year default stays.
                        if (entry.IndexOf('-') != -1)
                        {
                            string[] p = entry.Split('-');
                            entry = p[0];
                            splg = new LA(this, entry);
                            if (p.Length > 1)
                            {
                                string d = p[1];
                                if (d.Length == 4)
                                {
                                    d = d.Substring(0, 2) + "." + d.Substring(2) + "." + year.ToString();
                                    splg.validFrom = DateOnly.ParseExact(d, "dd.MM.yyyy");
                                }
                            }
                            if (p.Length > 2)
                            {
                                string d = p[2];
                                if (d.Length == 4)
                                {
                                    d = d.Substring(0, 2) + "." + d.Substring(2) + "." + year.ToString();
                                    splg.validTo = DateOnly.ParseExact(d, "dd.MM.yyyy");
                                }
                            }
                        }
                        else
                        {
                            splg = new LA(this, entry);
                        }
                        entries.Add(splg);
                        // Checks the name after the date suffix is removed, so "BPE-0101" also
                        // counts as BPE.
                        if (entry == "BPE") hasBPE = true;
                    }
                    string key = Key(burnr, plz, ort, canton, reference);
                    // The first row for a key wins; a later row with the same key changes nothing
                    // under that key.
                    bool newSite = !las.ContainsKey(key);
                    if (newSite)
                    {
                        if (!hasBPE && bereich == Bereich.Akutsomatik) entries.Add(new LA(this, "BPN"));
                        las[key] = entries;
                    }
                    string key2 = Key(burnr, "", "", canton, reference);
                    // Same site-less fallback as in the JSON loader, but it uses newSite, captured
                    // before the key was inserted.
                    if (key2 != key)
                    {
                        if (!las.ContainsKey(key2))
                        {
                            las[key2] = entries;
                        }
                        else if (newSite)
                        {
                            las[key2] = new List<LA>();
                        }
                    }
                    
                    if (!spitaeler.Contains(burnr)) spitaeler.Add(burnr);
                    if (ort == "") {
                        if (!standorte.Contains(burnr + "_" + plz)) standorte.Add(burnr + "_" + plz);
                    }
                    else {
                        // Legacy site strings join plz and location with '-', not '_'.
                        if (!standorte.Contains(burnr + "_" + plz + "-" + ort)) standorte.Add(burnr + "_" + plz + "-" + ort);                        
                    }
                }

                line = reader.ReadLine();
            }
        }    
    }

    /// <summary>
    /// Return the status of this burnr and postcode
    /// </summary>
    /// <param name="burnr"></param>
    /// <param name="plz"></param>
    /// <returns></returns>
    public ListState GetStatus (string burnr, string plz, string wohnkanton)
    {
        return GetStatus(burnr, plz, "", wohnkanton);
    }

    public ListState GetStatus(string burnr, string plz, string standort, string wohnkanton)
    {
        
        // The local key is always built with the reference flag off. The reference key is matched
        // regardless of canton.
        if (las.ContainsKey(Key(burnr, plz, standort, wohnkanton, false)))
        {
            return ListState.LOCAL_LIST_EXISTS;
        }
        else if (las.ContainsKey(Referenz_key(burnr, plz, standort)))
        {
            return ListState.REFERENCE_LIST_EXISTS;
        }

        return ListState.NO_LIST_EXISTS; 
    }

    public bool HasLA(string burnr, string plz, string standort, string wohnkanton, string splg, DateOnly date)
    {
        // The fallback order is: local with site, reference with site, local with plz, reference
        // with plz, local hospital-only, then reference hospital-only. The first key found is used
        // even if its list has no matching entry.
        string key = Key(burnr, plz, standort, wohnkanton, false);
        if (!las.ContainsKey(key))
            key = Referenz_key(burnr, plz, standort);
        if (!las.ContainsKey(key)) 
            key = Key(burnr, plz, "", wohnkanton, false);
        if (!las.ContainsKey(key))
            key = Referenz_key(burnr, plz, "");
        if (!las.ContainsKey(key))
            key = Key(burnr, "", "", wohnkanton, false);
        if (!las.ContainsKey(key))
            key = Referenz_key(burnr, "", "");

        if (!las.ContainsKey(key)) return false;

        // When a hospital has several sites, the site-less list can be empty, so the result is
        // false.
        List<LA> entries = las[key];

        foreach (var entry in entries)
        {
            if (entry.splg == splg && entry.IsValid(date)) return true;
        }

        // Any BP-prefixed name, including BPE, and NLG get a second try as BPN. Example: asking
        // for BPE where only a valid BPN entry exists returns true.
        if (splg.StartsWith("BP") || splg == "NLG") splg = "BPN";
        foreach (var entry in entries)
        {
            if (entry.splg == splg && entry.IsValid(date)) return true;
        }

        return false;
    }

    public bool HasLA(string burnr, string plz, string standort, string wohnkanton, string splg)
    {
        // Without a date, the check uses January 1 of the list year.
        DateOnly date = DateOnly.ParseExact("01.01." + year.ToString(), "dd.MM.yyyy");
        return HasLA(burnr, plz, standort, wohnkanton, splg, date);
    }
    
    public class LA : IComparable<LA> {
        public string splg;
        public DateOnly validFrom;
        public DateOnly validTo;

        /// <summary>
        /// Creates an entry valid for the whole list year.
        /// </summary>
        public LA(Spitalliste sl, string splg)
        {
            this.splg = splg;

            try
            {
                this.validFrom = DateOnly.ParseExact("01.01." + sl.year.ToString(), "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
                this.validTo = DateOnly.ParseExact("31.12." + sl.year.ToString(), "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
            }
            catch (Exception)
            {
                // If the year string cannot be parsed into a date, the entry is valid for all
                // dates.
                this.validFrom = DateOnly.MinValue;
                this.validTo = DateOnly.MaxValue;
            }
        }

        public LA(string splg, DateOnly validFrom, DateOnly validTo) {
            this.splg = splg;
            this.validFrom = validFrom;
            this.validTo = validTo;
        }

        public bool IsValid (DateOnly date)
        {
            // Both ends are inclusive, so the dates 01.01. and 31.12. of the year are valid.
            return validFrom <= date && date <= validTo;
        }

        int IComparable<LA>.CompareTo(LA other)
        {
            // Sorts BP-prefixed entries first: "BPN" becomes "0BPN" and sorts before "1XYZ". A
            // null other yields a positive result.
            return this.GetCompKey().CompareTo(other?.GetCompKey());
        }

        // prioritize BPE/BPN
        private string GetCompKey ()
        {
            string prefix;
            if (this.splg.StartsWith("BP"))
                prefix = "0";
            else
                prefix = "1";
            return prefix + this.splg;
        }
    }

    private string Key(string burnr, string plz, string standort, string kanton, bool referenz)
    {
        // Referenz_key splits keys back on '_' and expects five parts, so the components are
        // expected to hold no underscore.
        return burnr + "_" + plz + "_" + standort + "_" + kanton + "_" + (referenz ? "1" : "0");
    }

    // search any key that has the same burnr, plz and location and the reference-flag set. Regardless of the kanton.
    private string Referenz_key(string burnr, string plz, string standort)
    {
        // keys have the format burnr_plz_location_kanton_referenz
        foreach (var key in las.Keys) {
            // Linear scan over all keys that returns the first match in dictionary order, so with
            // several reference cantons only one is used.
            var part = key?.Split('_');
            if (part[0] == burnr && part[1] == plz && part[2] == standort && part[4] == "1") return key;
        }
        return "";
    }

    /// <summary>
    /// Add a la spezifically, e.g. to mutate this object and not have to save it.
    /// Use sparsely.
    /// </summary>
    /// <param name="key"></param>
    /// <param name="splg"></param>
    public void AddLA(string key, string splg)
    {
        // The key is not validated. The new entry covers the whole list year, and no BPN is added
        // here.
        if (!las.ContainsKey(key)) las[key] = new List<LA>();
        las[key].Add(new LA(this, splg));
    }

    public List<LA> Get(string las_key) {
        // Throws KeyNotFoundException for an unknown key.
        return las[las_key];
    }

    IEnumerator<string> IEnumerable<string>.GetEnumerator()
    {
        // Enumerates all keys, including the site-less fallback keys.
        return las.Keys.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return las.Keys.GetEnumerator();
    }
}
