/*
 * Builds a tree from a JSON definition: SplgDefinition holds SPLB objects, each SPLB holds SPLG
 * objects, then Rule, then Group, then Code, and every child keeps a reference to its parent. Each
 * level has a static FromJSON that reads its own fields, filling in a default where a key is
 * absent, and then recurses into its child list. Children are stored in dictionaries keyed by
 * name, so a later duplicate name replaces an earlier one. SplgDefinition also keeps a flat index
 * of all SPLGs across every SPLB. Update rebuilds that index, so it must run after the tree
 * changes and before GetSPLG or the list getters are used.
 */
namespace splg;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;

public enum CatalogType
{
    CHOP,
    ICD,
    AD
}

/*
  Struktur der SPLG-Definition:

  Spitalversorgungsbereich (SPLB):
    SPLG:
      Regelsatz:
        Gruppe:
          Code

  Jedes Element hat je nach Typ unterschiedliche Attribute
 */

public class SplgDefinition
{
    /// <summary>
    /// GetYear expects this to have a numeric second part after the first underscore.
    /// </summary>
    public string defVersion = "";
    /// <summary>
    /// Stays null when the JSON has no "baseversion" entry.
    /// </summary>
    public string? baseVersion = null;

    /// <summary>
    /// Each catalog year is 0 when its key is missing from the JSON.
    /// </summary>
    public int icdYear = 0;
    public int chopYear = 0;
    public int adYear = 0;

    public string descriptionDE = "";
    public string descriptionFR = "";

    // top level node
    public Dictionary<string, SPLB> splbs = new Dictionary<string, SPLB>();
    /// <summary>
    /// Flat index of SPLGs by name, filled only by Update. If two SPLBs contain an SPLG with the
    /// same name, the one visited last during Update wins.
    /// </summary>
    public Dictionary<string, SPLG> splgs = new Dictionary<string, SPLG>();

    // constructor
    private SplgDefinition(string defVersion) {
        this.defVersion = defVersion;
    }

    public SplgDefinition()
    {
    }

    /// <summary>
    /// Load the definition from file in new JSON format.
    /// Supports transparently old gzipped JSON and plain files.
    /// </summary>
    /// <param name="file"></param>
    /// <exception cref="Exception"></exception>
    public static SplgDefinition Load(string file)
    {
        // The extension check is case-insensitive. Any file not ending in .json, including .gz, is
        // read through a GZipStream, so it must be gzip-compressed.
        if (file.ToLower().EndsWith(".json"))
        {
            // plain text format
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read), Encoding.UTF8))
            {
                return FromJSON(new JsonParser(reader).ParseObject());
            }
        }
        else
        {
            // backwards compatibility for .gz
            using (var reader = new StreamReader(new GZipStream(new FileStream(file, FileMode.Open, FileAccess.Read), CompressionMode.Decompress), Encoding.UTF8))
            {
                return FromJSON(new JsonParser(reader).ParseObject());
            }
        }
    }

    /// <summary>
    /// Loads from an already opened reader. E.g. from a Stream from HTTP Response body
    /// </summary>
    /// <param name="reader"></param>
    public static SplgDefinition Load(StreamReader reader)
    {
        // The reader is not disposed here; the caller keeps ownership and must close it.
        return FromJSON(new JsonParser(reader).ParseObject());
    }

    /// <summary>
    /// Deserialize from a Jsonobject. The caller did check this is the right JSON format (splg definition)
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    private static SplgDefinition FromJSON(JsonObject obj)
    {
        SplgDefinition definition = new SplgDefinition();
        // A missing "id" reads as "", so it fails this check as well.
        if (obj.GetString("id", "") != "splg-definition") {
            throw new Exception("Invalid splg-definition format");
        }
        definition.defVersion = obj.GetString("defversion");
        // The HasEntry guard keeps baseVersion null instead of reading an absent key.
        definition.baseVersion = (obj.HasEntry("baseversion")) ? obj.GetString("baseversion") : null;
        definition.icdYear = obj.GetInt("icd_year", 0);
        definition.chopYear = obj.GetInt("chop_year", 0);
        definition.adYear = obj.GetInt("ad_year", 0);
        definition.descriptionDE = obj.GetString("description_de");
        definition.descriptionFR = obj.GetString("description_fr");
            
        foreach (var jv in obj.GetList("splbs")) {
            var splb = SPLB.FromJSON(jv.AsObject(), definition);
            // SPLBs are keyed by name; a repeated name replaces the earlier SPLB.
            definition.splbs[splb.name] = splb;
        }
        // Without this call the flat splgs index stays empty and GetSPLG finds nothing.
        definition.Update();
        return definition;
    }
    
    /// <summary>
    /// Update after changes
    /// </summary>
    public void Update()
    {
        // Clearing first drops SPLGs that have been removed from their SPLB since the last
        // rebuild.
        splgs.Clear();
        foreach (var splb in splbs.Values) {
            foreach (var splg in splb.splgs.Values) {
                splgs[splg.name] = splg;
            }
        }                    
    }

    public SPLG? GetSPLG (string splg) {
        // Dictionary lookups throw on a null key, so a null name returns null here instead.
        if (splg == null) return null;
        return splgs.GetValueOrDefault(splg);
    }

    public List<SPLG> GetAllSPLGs()
    {
        // Returns a new list, so callers can reorder or modify it without touching the index.
        List<SPLG> list = new List<SPLG>();
        foreach (var splg in splgs.Values) {
            list.Add(splg);
        }
        return list;
    }

    public List<SPLG> GetSortedSPLGs()
    {
        List<SPLG> list = GetAllSPLGs();
        // OrderBy is stable, so equal sort values keep the dictionary's order. An SPLG without
        // "sort" in its JSON gets 999 and lands near the end.
        return list.OrderBy(x => x.sort).ToList();
    }

    public List<SPLG> GetPrioritizedSPLGs()
    {
        List<SPLG> list = GetAllSPLGs();
        // Same as GetSortedSPLGs, but ordered by priority; a missing priority also defaults to
        // 999.
        return list.OrderBy(x => x.priority).ToList();
    }

    public List<string> GetSPLGNames()
    {
        List<string> list = new List<string>();
        // "BP" always comes first, even if no SPLG displays it. The skip below keeps it from
        // appearing twice; other repeated display names are not removed.
        list.Add("BP");
        foreach (var splg in GetSortedSPLGs()) {
            if (splg.display == "BP") continue;
            list.Add(splg.display);
        }
        return list;
    }

    public List<string> GetSPLBLabels(string language)
    {
        List<string> list = new List<string>();
        foreach (var splb in splbs.Values) {
            // Any language other than "fr" gets the German label. Order follows the dictionary,
            // not the SPLB sort field.
            if (language == "fr") {
                list.Add(splb.labelFR);
            }
            else {
                list.Add(splb.labelDE);
            }
        }
        return list;
    }

    public override string ToString()
    {
        return defVersion;
    }

    /// <summary>
    /// Extract the 4 digit year from the version
    /// </summary>
    /// <returns></returns>
    public int GetYear ()
    {
        // Example: "V_2024" splits into ["V", "2024"] and gives 2024. A version with no underscore
        // throws IndexOutOfRangeException, and a non-numeric second part throws FormatException.
        string[] p = defVersion.Split('_');
        return int.Parse(p[1]);
    }
}

public class SPLB
{
    public SplgDefinition splgDefinition;

    public string name = "";
    public int sort;

    public string labelDE = "";
    public string descriptionDE = "";
    public string labelFR = "";
    public string descriptionFR = "";

    public Dictionary<string, SPLG> splgs = new Dictionary<string, SPLG>();

    public override string ToString()
    {
        return name + " " + labelDE;
    }

    public static SPLB FromJSON(JsonObject obj, SplgDefinition splgDefinition)
    {
        SPLB splb = new SPLB();
        splb.splgDefinition = splgDefinition;
        splb.name = obj.GetString("name");
        // A missing "sort" defaults to 999.
        splb.sort = obj.GetInt("sort", 999);
        splb.labelDE = obj.GetString("label_de");
        splb.labelFR = obj.GetString("label_fr");
        splb.descriptionDE = obj.GetString("description_de");
        splb.descriptionFR = obj.GetString("description_fr");

        foreach (var jv in obj.GetList("splgs")) {
            var splg = SPLG.FromJSON(jv.AsObject(), splb);
            splb.splgs[splg.name] = splg;
        }
        return splb;
    }
}

public class SPLG
{
    public SPLB splb;

    public string name = "";
    public string display = ""; // display name: BP, PSY or SWISS-DRG
    public int sort;
    public int priority;

    /// <summary>
    /// The two mfz values default to 0 when absent.
    /// </summary>
    public int mfz_spital;
    public int mfz_operateur;
    /// <summary>
    /// The age bounds default to -1 when absent.
    /// </summary>
    public int min_alter;
    public int max_alter;
    public bool icd_only;
    public bool quer;
    public bool avs;
    /// <summary>
    /// The heights default to -1 when absent.
    /// </summary>
    public int heightDE;
    public int heightFR;

    public string labelDE = "";
    public string notesDE = "";
    public string labelFR = "";
    public string notesFR = "";

    /// <summary>
    /// Month and day as MMdd, "0101" to "1231", as the grouper appends them to the year.
    /// </summary>
    public string validFrom = "0101";
    public string validTo = "1231";

    /// <summary>
    /// Filled from the optional "excludes" list; the set collapses duplicate entries.
    /// </summary>
    public HashSet<string> excludes = new HashSet<string>();

    /// <summary>
    /// Rules keyed by name. GetRule below scans the values linearly by the same name.
    /// </summary>
    public Dictionary<string, Rule> rules = new Dictionary<string, Rule>();

    private Rule? GetRule(string rulename)
    {
        foreach (var rule in rules.Values) {
            if (rule.name == rulename) return rule;
        }
        return null;
    }

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder(name);
        // Pads the name to 10 columns so labels line up. A name of 10 or more characters is not
        // truncated, and the label follows it directly.
        while (builder.Length < 10) {
            builder.Append(' ');
        }
        builder.Append(this.labelDE);

        return builder.ToString();
    }

    public static SPLG FromJSON(JsonObject obj, SPLB splb)
    {
        SPLG splg = new SPLG();
        splg.splb = splb;

        splg.name = obj.GetString("name");
        // The display name falls back to the SPLG name when "display" is absent.
        splg.display = obj.GetString("display", splg.name);
        splg.sort = obj.GetInt("sort", 999);
        splg.priority = obj.GetInt("priority", 999);
        splg.mfz_spital = obj.GetInt("mfzs", 0);
        splg.mfz_operateur = obj.GetInt("mfzo", 0);
        splg.icd_only = obj.GetBool("icd_only", false);
        splg.quer = obj.GetBool("quer", false);
        splg.min_alter = obj.GetInt("min_alter", -1);
        splg.max_alter = obj.GetInt("max_alter", -1);
        splg.labelDE = obj.GetString("label_de");
        splg.labelFR = obj.GetString("label_fr");
        splg.notesDE = obj.GetString("notes_de");
        splg.notesFR = obj.GetString("notes_fr");
        splg.heightDE = obj.GetInt("height_de", -1);
        splg.heightFR = obj.GetInt("height_fr", -1);
        splg.validFrom = obj.GetString("valid_from", "0101");
        splg.validTo = obj.GetString("valid_to", "1231");
        splg.avs = obj.GetBool("avs", false);

        // "excludes" is optional, so it is read only when present.
        if (obj.HasEntry("excludes"))
        {
            foreach (var jv in obj.GetList("excludes")) {
                splg.excludes.Add(jv.AsString().value);
            }
        }

        // Each rule is stored under its name; a repeated rule name keeps the last one.
        foreach (var jv in obj.GetList("rules")) {
            var rule = Rule.FromJSON(jv.AsObject(), splg);
            splg.rules[rule.name] = rule;
        }

        return splg;
    }
}

public class Rule
{
    public SPLG splg;

    public string name = "";
    /// <summary>
    /// Number of groups that must be satisfied; defaults to 1 when absent.
    /// </summary>
    public int minGroupsRequired;

    public bool hd = false;
    public bool icd_only;
    public bool needs_chop;
    public bool stop_splg;

    public Dictionary<string, Group> groups = new Dictionary<string, Group>();

    private Group? GetGroup(string groupname)
    {
        foreach (var group in this.groups.Values) {
            if (group.name == groupname) return group;
        }
        return null;
    }

    // how many groups are neither "stop" nor "stop if hd", i.e. how many "eingabepflichtig" groups are there
    private int GetEffectiveGroupCount ()
    {
        int count = 0;

        foreach (var group in this.groups.Values) {
            if (group.stop || group.stopIfHD) continue;
            count ++;
        }

        return count;
    }

    public override string ToString()
    {
        return name + " " +
               minGroupsRequired + (hd ? " hd" : "") + 
               (icd_only ? " icd-only" : "") + (needs_chop ? " needs-chop" : "") + (stop_splg ? " stop-splg" : "");
    }

    public static Rule FromJSON(JsonObject obj, SPLG splg)
    {
        Rule rule = new Rule();
        rule.splg = splg;
        rule.name = obj.GetString("name");
        // A missing "min_groups_required" defaults to 1.
        rule.minGroupsRequired = obj.GetInt("min_groups_required", 1);
        rule.hd = obj.GetBool("hd", false);
        rule.icd_only = obj.GetBool("icd_only", false);
        rule.needs_chop = obj.GetBool("needs_chop", false);
        rule.stop_splg = obj.GetBool("stop_splg", false);

        foreach (var jv in obj.GetList("groups")) {
            var group = Group.FromJSON(jv.AsObject(), rule);
            rule.groups[group.name] = group;
        }
        return rule;
    }
}

public class Group
{
    public Rule rule;

    public string name = "";
    /// <summary>
    /// Defaults to 1 when absent from the JSON.
    /// </summary>
    public int minCodesRequired;
    public bool stop;
    public bool stopIfHD;
    public bool needsBilateral;
    public bool hdGroup;
    public bool mustGroup;

    public Dictionary<string, Code> codes = new Dictionary<string, Code>();

    public override string ToString()
    {
        return name + " " + minCodesRequired + (stop ? " stop" : "") + (stopIfHD ? " stop-if-hd" : "") + 
               (mustGroup ? " must-group" : "") + (hdGroup ? " hd-group" : "") + (needsBilateral ? " bilateral" : "");
    }

    public static Group FromJSON(JsonObject obj, Rule rule)
    {
        Group group = new Group();
        group.rule = rule;

        group.name = obj.GetString("name");
        group.minCodesRequired = obj.GetInt("min_codes_required", 1);
        group.stop = obj.GetBool("stop", false);
        group.stopIfHD = obj.GetBool("stop_if_hd", false);
        // The JSON key is "need_bilateral" (without an s), mapped onto needsBilateral.
        group.needsBilateral = obj.GetBool("need_bilateral", false);
        group.hdGroup = obj.GetBool("hd_group", false);
        group.mustGroup = obj.GetBool("must_group", false);

        foreach (var jv in obj.GetList("codes")) {
            var code = Code.FromJSON(jv.AsObject(), group);
            // Codes are keyed by name only, so the same name under two catalogs keeps only the
            // last one.
            group.codes[code.name] = code;
        }

        return group;
    }
}

public class Code : IComparable<Code>
{
    public Group group;

    public string name = "";
    public CatalogType catalogType;
    /// <summary>
    /// min_value and max_value stay -1 for every catalog type except AD.
    /// </summary>
    public int min_value = -1;
    public int max_value = -1;
    public string notes = "";

    public bool lc;            // require Leistungscode if one of these is set
    public bool mfzo;          // MCC-Faktor Operateur
    public bool mfzs;          // MCC-Faktor Spitalleitung
    public bool nnb;           // not-necessarily-bilateral (only used for quer), not bilateral of course
    public int min_alter;      // hurray, a code that can reference the age
    public int max_alter;      // hurray, a code that can reference the age    

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        // Prints the catalog enum name padded to 4 columns, a space, then the code name padded to
        // column 15, followed by the set flags.
        builder.Append(catalogType);
        while (builder.Length < 4) builder.Append(' ');
        builder.Append(' ');
        builder.Append(this.name);
        while (builder.Length < 15) builder.Append(' ');
        if (this.mfzs) builder.Append(" mfzs");
        if (this.mfzo) builder.Append(" mfzo");
        if (this.lc) builder.Append(" lc");
        if (this.nnb) builder.Append(" nnb");

        return builder.ToString();
    }

    public static Code FromJSON(JsonObject obj, Group group)
    {
        Code code = new Code();
        code.group = group;

        // Enum.Parse here is case-sensitive, so "catalog" must be exactly CHOP, ICD or AD;
        // anything else throws ArgumentException.
        code.catalogType = Enum.Parse<CatalogType>(obj.GetString("catalog"));
        code.name = obj.GetString("name");
        code.lc = obj.GetBool("lc", false);
        code.mfzo = obj.GetBool("mfzo", false);
        code.mfzs = obj.GetBool("mfzs", false);
        code.nnb = obj.GetBool("nnb", false);
        code.min_alter = obj.GetInt("min_alter", -1);
        code.max_alter = obj.GetInt("max_alter", -1);
        if (code.catalogType == CatalogType.AD) {
            // An AD name carries its value range after dots. Example: "A.10.20" gives min 10 and
            // max 20, while "A.10" gives min 10 and max 11. A name with no dot throws on p[1], and
            // non-numeric parts throw FormatException.
            string[] p = code.name.Split('.');
            if (p.Length >= 3)
            {
                code.min_value = int.Parse(p[1]);
                code.max_value = int.Parse(p[2]);
            }
            else
            {
                code.min_value = int.Parse(p[1]);
                code.max_value = code.min_value + 1;
            }
        }
        code.notes = obj.GetString("notes", "");
        return code;
    }

    int IComparable<Code>.CompareTo(Code? other)
    {
        // Orders first by catalog in enum order CHOP, ICD, AD, then by name using the current
        // culture's string comparison. A null other compares as smaller, so this returns a
        // positive value.
        int comp = this.catalogType.CompareTo(other?.catalogType);
        if (comp == 0) {
            comp = this.name.CompareTo(other?.name);
        }
        return comp;
    }
}
