/*
 * Defines the data types shared by the splg grouper. GRule, GGroup and GCode form a tree, each
 * wrapping a Rule, Group or Code, with children held in sorted dictionaries. OpState and
 * OpStateOperateur track up to two operators and their points and factors. GrouperLicense reads,
 * writes and checks a license text whose code is a SHA-1 hash over its own fields. Result gathers
 * one case's output. A license must pass Check before it is relied on for a grouper version,
 * definition year and area.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

using System.Security.Cryptography;

namespace splg
{
    /// <summary>
    /// Top of the tree; groups are keyed by string and kept in ordinal key order, so iteration
    /// order is stable.
    /// </summary>
    class GRule
    {
        public Rule rule;
        public SortedDictionary<string, GGroup> groups
            = new SortedDictionary<string, GGroup>();
    }

    class GGroup
    {
        public Group group;
        /// <summary>
        /// Keyed by string, so adding a second code under an existing key replaces the first.
        /// </summary>
        public SortedDictionary<string, GCode> codes
            = new SortedDictionary<string, GCode>();
    }

    class GCode
    {
        public Code code;
        public string laterality = "";
        public bool first;
        public bool ambExt;
        public List<Operateur> operateure = new List<Operateur>();
        public int value;
    }

    /// <summary>
    /// Flat per-code record that holds up to two operators as separate string fields, each
    /// defaulting to empty rather than null.
    /// </summary>
    class CodeData
    {
        public bool ambExt;
        public bool first;
        public string laterality = "";

        public string op1 = "";
        public string funktion1 = "";
        public string zulassung1 = "";
        public string op2 = "";
        public string funktion2 = "";
        public string zulassung2 = "";
    }

    /// <summary>
    /// Pairs a primary and a secondary operator with per-slot values (r, q, z) whose suffix 1 or 2
    /// matches the slot.
    /// </summary>
    class OpState
    {
        public OpStateOperateur primaryOp;
        public OpStateOperateur secondaryOp;

        public string r1 = "";
        public string r2 = "";
        public bool? q1 = null;
        public bool? q2 = null;
        public bool z1 = false;
        public bool z2 = false;

        /// <summary>
        /// If only the secondary is given, it is promoted to primary, so a non-empty state always
        /// has a primary; with both null, IsEmpty is true.
        /// </summary>
        public OpState(OpStateOperateur primaryOp, OpStateOperateur secondaryOp) {
            this.primaryOp = primaryOp;
            this.secondaryOp = secondaryOp;
            if (this.primaryOp == null) {
                this.primaryOp = this.secondaryOp;
                this.secondaryOp = null;
            }
        }

        public bool IsEmpty() {
            return primaryOp == null;
        }

        /// <summary>
        /// Swaps only the two operator references; r1/r2, q1/q2 and z1/z2 stay in their slots.
        /// </summary>
        public void SwitchOperateure() {
            if(secondaryOp == null) return;
            OpStateOperateur t = primaryOp;
            primaryOp = secondaryOp;
            secondaryOp = t;
        }
        /// <summary>
        /// Clears the secondary slot's own values too, so nothing stale remains if another
        /// secondary is set later.
        /// </summary>
        public void RemoveSecondaryOperateur() {
            secondaryOp = null;
            z2 = false;
            q2 = null;
            r2 = "";
        }

        public bool Has1() {
            return primaryOp != null;
        }

        public bool Has2() {
            return secondaryOp != null;
        }

        /// <summary>
        /// Returns an empty string, not null, for a missing operator.
        /// </summary>
        public string Gln1() {
            if (primaryOp == null) return "";
            else return primaryOp.gln;
        }

        public string Gln2() {
            if (secondaryOp == null) return "";
            else return secondaryOp.gln;
        }

        public bool Hasfkt1(string fkt) {
            return primaryOp.GetFunktion() == fkt;
        }

        public bool Hasfkt2(string fkt) {
            return secondaryOp?.GetFunktion() == fkt;
        }
    }
    /// <summary>
    /// Points and two multiplicative factors for one operator; both factors start at 1, so
    /// GetFaktor is 1 until one is set.
    /// </summary>
    class OpStateOperateur
    {
        public string gln;
        public string funktion;
        public string zulassung;
        public double points;
        public double lateralityFactor = 1;
        public double fachgebietsFactor = 1;

        public OpStateOperateur(string gln, string funktion, string zulassung) {
            this.gln = gln;
            this.funktion = funktion;
            this.zulassung = zulassung;
        }

        public void SetPunkte(double points) {
            this.points = points;
        }
        public double GetPunkte() {
            return points;
        }
        public void DropPunkte() {
            points = 0;
        }

        public void SetSeitigkeitsFaktor(double faktor) {
            lateralityFactor = faktor;
        }

        public void SetFachgebietsFaktor(double faktor) {
            fachgebietsFactor = faktor;
        }

        public double GetSeitigkeitsFaktor() {
            return lateralityFactor;
        }

        public double GetFachgebietsFaktor() {
            return fachgebietsFactor;
        }

        /// <summary>
        /// Combined factor, for example a laterality factor of 0.5 with a specialty factor of 1
        /// gives 0.5.
        /// </summary>
        public double GetFaktor() {
            return GetSeitigkeitsFaktor() * GetFachgebietsFaktor();
        }

        public string GetGLN() {
            return gln;
        }

        public void SetGLN(string gln) {
            this.gln = gln;
        }

        public string GetFunktion() {
            return funktion;
        }

        public void SetFunktion(string funktion) {
            this.funktion = funktion;
        }

        public string GetZulassung() {
            return zulassung;
        }

        public void SetZulassung(string zulassung) {
            this.zulassung = zulassung;
        }

        public override string ToString() {
            return "<OP " + gln + ", " + funktion + ", " + zulassung + ">";
        }
    }

    class Operateur
    {
        public string gln;
        public string funktion;
        public string zulassung;

        public Operateur(string gln, string funktion, string zulassung) {
            this.gln = gln;
            this.funktion = funktion;
            this.zulassung = zulassung;
        }
    }

    /// <summary>
    /// A license is valid only while its stored code equals the code recomputed from licensee,
    /// version, type, creation time and modules, so changing any field without recomputing
    /// invalidates it.
    /// </summary>
    public class GrouperLicense
    {
        private int version;
        private GrouperLicenseType type;
        private DateTime created;
        /// <summary>
        /// Bytes XORed, cycling, over the field text before hashing in CalculateLicensecode.
        /// </summary>
        private byte[] key = Encoding.UTF8.GetBytes("SPLG Grouper Version {0}");
        private String licensee = "";
        private List<GrouperLicenseModule> modules = new List<GrouperLicenseModule>();
        private String licensecode = "";

        /// <summary>
        /// Errors inside Read are caught there and leave the license code empty, which IsValid and
        /// IsModuleValid reject.
        /// </summary>
        public GrouperLicense(String licfile) {
            using (StreamReader r = new StreamReader(new FileStream(licfile, FileMode.Open), Encoding.UTF8)) {
                try {
                    this.Read(r);
                } catch(Exception e) {
                    this.licensecode = "";
                }
            }
        }
       
        public GrouperLicense(StreamReader reader) {
            this.Read(reader);
        }
       
        /// <summary>
        /// Expected layout, the same one ToString writes: licensee, "version type", creation time,
        /// license code, then optional module names. Lines are trimmed and blank ones dropped
        /// first.
        /// </summary>
        public void Read(StreamReader reader) {
            try {
                List<String> lines = new List<String>();
                String line = reader.ReadLine();
                while (line != null) {
                    line = line.Trim();
                    if (!line.Equals("")) {
                        lines.Add(line);
                    }
                    line = reader.ReadLine();
                }

                // Fewer than four lines cannot carry the required header, so the license is left
                // with an empty code.
                if (lines.Count < 4) {
                    licensecode = "";
                    return;
                }

                licensee = lines[0];

                // Splits at the first space; for "12 Vollversion" the version is 12 and the rest
                // is parsed as the type name.
                int x = lines[1].IndexOf(' ');
                version = int.Parse(lines[1].Substring(0, x));
                type = Enum.Parse<GrouperLicenseType>(lines[1].Substring(x + 1).Trim());

                created = DateTime.ParseExact(lines[2], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                licensecode = lines[3];
                // The "Modules:" heading line is skipped; every other remaining line must be a
                // module name, or the parse fails and the code is cleared.
                List<String> xmods = lines.GetRange(4, lines.Count - 4);
                foreach (String xmod in xmods) {
                    if (xmod.Equals("Modules:")) {

                    } else modules.Add(Enum.Parse<GrouperLicenseModule>(xmod));
                }
            } catch (Exception e) {
                licensecode = "";
            }
        }


        /// <summary>
        /// new DateTime() is DateTime.MinValue, so the creation time written and hashed is
        /// 0001-01-01 00:00:00.
        /// </summary>
        public GrouperLicense(String licensee, int version, GrouperLicenseType type, params GrouperLicenseModule[] modules)
            : this(licensee, version, type, new DateTime(), modules) {

        }

        public GrouperLicense(String licensee, int version, GrouperLicenseType type, DateTime created, params GrouperLicenseModule[] modules) {
            this.licensee = licensee;
            this.version = version;
            this.type = type;
            this.created = created;
            if (modules != null) {
                this.modules.AddRange(modules);
            }
            // Recomputed here so a license built in code is valid by construction.
            this.licensecode = CalculateLicensecode();
        }

        public void AddModule(GrouperLicenseModule module) {
            modules.Add(module);
            this.licensecode = CalculateLicensecode();
        }

        public bool IsValid(int version) {
            if (licensecode.Equals("")) return false;
            // Recomputing on every check means fields changed after loading are detected.
            if (!licensecode.Equals(CalculateLicensecode())) return false;
            if (type.Equals(GrouperLicenseType.Entwicklerlizenz)) {
                DateTime Now = new DateTime();
                DateTime Expired = created.AddMonths(3).AddDays(1);
                if (Now > Expired) return false;
            }
            // Accepts any requested version up to and including the licensed one.
            return version <= this.version;
        }

        public bool IsModuleValid(GrouperLicenseModule module) {
            if (licensecode.Equals("")) return false;
            if (!licensecode.Equals(CalculateLicensecode())) return false;
            return modules.Contains(module);
        }

        public List<GrouperLicenseModule> GetModules() {
            return new List<GrouperLicenseModule>(modules);
        }

        public String GetLicensee() {
            return this.licensee;
        }
        public int GetVersion() {
            return this.version;
        }
        public GrouperLicenseType GetLicenseType() {
            return this.type;
        }
        public DateTime GetCreated() {
            return this.created;
        }
        public String GetLicensecode() {
            return this.licensecode;
        }

        /// <summary>
        /// Concatenates the fields in a fixed order, XORs them with the key, hashes with SHA-1 and
        /// renders 20 bytes as lowercase hex with a dash after every two bytes, giving ten groups
        /// of four characters.
        /// </summary>
        private String CalculateLicensecode() {
            StringBuilder b = new StringBuilder();
            b.Append(this.licensee);
            b.Append(this.version);
            b.Append(this.type);
            b.Append(created.ToString("yyyy-MM-dd HH:mm:ss"));
            foreach (GrouperLicenseModule module in modules) {
                b.Append(module);
            }
            byte[] d = Encoding.UTF8.GetBytes(b.ToString());
            // The key index wraps independently of the data index, so data longer than the key
            // reuses it from the start.
            for (int i = 0, j = 0; i < d.Length; i++, j++) {
                if (j >= this.key.Length) j = 0;
                d[i] = (byte) (d[i] ^ key[j]);
            }
            StringBuilder b2 = new StringBuilder();
            using (SHA1 sha1 = SHA1.Create()) {
                byte[] hash = sha1.ComputeHash(d);
                for (int i = 0; i < hash.Length; i++) {
                    if (i > 0 && i % 2 == 0) b2.Append("-");
                    b2.Append(hash[i].ToString("x2"));
                }
                return b2.ToString();
            }
        }

        /// <summary>
        /// Returns the first match in the order Directory.GetFiles gives, comparing name prefix and
        /// extension case-insensitively, or null if none match.
        /// </summary>
        public static String GetLicFile(String defdir) {
            foreach (String f in Directory.GetFiles(defdir)) {
                if (Path.GetFileName(f).ToLower().StartsWith("license") && f.ToLower().EndsWith(".txt")) {
                    return f;
                }
            }
            return null;
        }

        /// <summary>
        /// An invalid license with an empty code serialises to an empty string.
        /// </summary>
        public override string ToString() {
            if (this.licensecode == null || "".Equals(this.licensecode)) return "";
            StringBuilder b = new StringBuilder();
            b.Append(this.licensee).Append("\r\n");
            b.Append(this.version.ToString() + " " + this.type.ToString()).Append("\r\n");
            b.Append(this.created.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n");
            b.Append(this.licensecode).Append("\r\n");
            b.Append("Modules:\r\n");
            foreach (GrouperLicenseModule module in modules) {
                b.Append(module).Append("\r\n");
            }
            return b.ToString();
        }

        /// <summary>
        /// Checks the grouper version, then the definition year, then the area, throwing on the
        /// first failure.
        /// </summary>
        public void Check(int grouperversion, Bereich bereich, SplgDefinition def)
        {
            if (!IsValid(grouperversion)) throw new Exception("License not valid for grouper " + grouperversion);                


            int d = def.GetYear();
            int e = d;
            // Licenses of version 10 or below are compared against a number derived from the year:
            // 2023 gives 2023 - 2021 + 10 = 12.
            if (GetVersion() <= 10) {
                e = d - 2021 + 10;
            }
            if (!IsValid(e)) throw new Exception("License not valid for definition year " + d);
            

            CheckBereich(bereich);
        }

        /// <summary>
        /// Areas other than the three listed pass without any module check.
        /// </summary>
        private void CheckBereich(Bereich bereich)
        {
            if (bereich == Bereich.Akutsomatik) {
                if (!this.IsModuleValid(GrouperLicenseModule.Grouper_Akutsomatik)) {
                    throw new Exception("License not valid for Akutsomatik");
                }
            }
            if (bereich == Bereich.Rehabilitation) {
                if (!this.IsModuleValid(GrouperLicenseModule.Grouper_Rehabilitation)) {
                    throw new Exception("License not valid for Rehabiliation");
                }
            }
            if (bereich == Bereich.Psychiatrie) {
                if (!this.IsModuleValid(GrouperLicenseModule.Grouper_Psychiatrie)) {
                    throw new Exception("License not valid for Psychiatrie");
                }
            }
        }
    }


    

    /// <summary>
    /// Elements are public and mutable; the list exposes them through enumeration.
    /// </summary>
    public class JsonList : JsonValue, IEnumerable<JsonValue>
    {
        public List<JsonValue> elements = new List<JsonValue>();

        public IEnumerator<JsonValue> GetEnumerator() {
            return elements.GetEnumerator();
        }

        public override bool IsList() {
            return true;
        }

        /// <summary>
        /// Joins the elements' own ToString output with ", ", so an empty list gives "[]" and two
        /// elements give "[a, b]".
        /// </summary>
        public override String ToString()
        {
            StringBuilder b = new StringBuilder("[");
            if (elements.Count > 0) {
                for (int i = 0; i < elements.Count - 1; i++) {
                    b.Append(elements[i]).Append(", ");
                }
                b.Append(elements[elements.Count-1]);
            }
            b.Append("]");
            return b.ToString();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class MFZOPoints {
        public string gln;
        public string lg;
        public double points;

        public MFZOPoints(string gln, string lg, double points) {
            this.gln = gln;
            this.lg = lg;
            this.points = points;
        }
    }

    /// <summary>
    /// Output for one case, identified by fallid and slst; collections start empty and splg
    /// defaults to an empty string.
    /// </summary>
    public class Result
    {
        public string fallid;
        public int slst;
        public string splg = "";
        public List<string> lgs = new List<string>();
        public List<string> quer = new List<string>();
        public List<string> mfzs = new List<string>();
        public List<string> mfzo = new List<string>();
        public List<MFZOPoints> points = new List<MFZOPoints>();
        public int lactrl = 0;
        public SortedSet<string> lactrlcodes = new SortedSet<string>();
        public SortedSet<ErrorCode> errorcode = new SortedSet<ErrorCode>();
        public string notes = "";
        public string zusatz = "";
        public string defversion = "";
        public List<string> spitallisten = new List<string>();

        public Result(string fallid, int slst) {
            this.fallid = fallid;
            this.slst = slst;
        }

        /// <summary>
        /// Returns "0" when there are no errors; otherwise the code of the first error in the
        /// sorted set's order.
        /// </summary>
        public string GetErrorCode()
        {
            if(errorcode.Count == 0) return "0";
            return errorcode.ToList()[0].GetCode();
        }
    }
}
