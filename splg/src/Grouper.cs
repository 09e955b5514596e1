/*
 * Assigns a patient case (Falldaten) to SPLG groups, fills in the related per-case fields and sets
 * an lactrl state plus codes, all on one Result. SetRelease or SetConfig must run first: they load
 * a definition and a Spitalliste, rebuild the code index from that definition and check the
 * licence. Each Group call then parses the ages, collects the case's codes into a rule/group/code
 * tree (CollectCodesGroupsRules and ProcessCode), keeps the rules that pass GetTriggeredRules and
 * orders their SPLGs by priority in GetLGs. This runs once per filter for the LG, MFZS and MFZO
 * results, and once unfiltered for the lactrl checks. Group stores the canton it resolves in a
 * field, which every later list lookup during that call reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace splg
{
    public class Grouper
    {
        /// <summary>
        /// Goes through the private constructor chain, which builds the licence from the file and
        /// uses a fresh Configurator.Create() for definitions and lists.
        /// </summary>
        public static Grouper Create(string licfile)
        {
            return new Grouper(licfile);
        }

        /// <summary>
        /// Takes a licence and configurator built elsewhere, so callers can supply their own
        /// definition and list directories or extra lists.
        /// </summary>
        public static Grouper Create(GrouperLicense lic, Configurator configurator)
        {
            return new Grouper(lic, configurator);
        }

        private GrouperLicense lic;
        private Configurator configurator;

        /// <summary>
        /// def stays null until SetRelease or SetConfig runs, and Group reads def without checking
        /// it. las starts as an empty list so that it is never null.
        /// </summary>
        private SplgDefinition def = null;
        private Spitalliste las = new Spitalliste();

        /// <summary>
        /// bereich and year are set by SetRelease; SetConfig sets bereich only and leaves year as
        /// it was.
        /// </summary>
        private Bereich bereich;
        private int year;
        /// <summary>
        /// kantonOverride, when not empty, replaces each case's wohnkanton; kanton holds the value
        /// resolved by the current Group call and is read by HasLA, IsBPE and every las lookup.
        /// </summary>
        private string kantonOverride = "";
        private string kanton = "";

        /// <summary>
        /// Both caches are keyed by the whole release string, so "A_2017" and "A_2017_mfzo" are
        /// separate entries even though they share a Bereich and year.
        /// </summary>
        private Dictionary<string, SplgDefinition> defCache = new Dictionary<string, SplgDefinition>();
        private Dictionary<string, Spitalliste> slCache = new Dictionary<string, Spitalliste>();

        /// <summary>
        /// Must be called after changing the definition or list directories, because SetRelease
        /// serves a release it has already loaded from these caches and never asks the configurator
        /// again.
        /// </summary>
        public void ClearCache()
        {
            defCache.Clear();
            slCache.Clear();
        }

        /// <summary>
        /// Changes only where the configurator looks; releases already held in defCache are still
        /// served from the cache until ClearCache runs.
        /// </summary>
        public void SetDefdir(string defdir)
        {
            configurator.WithDefinitionsDir(defdir);
        }

        public void SetSldir(string sldir)
        {
            configurator.WithSpitallistenDir(sldir);
        }

        /// <summary>
        /// Parses the release the same way SetRelease does but ignores any third token, and only
        /// registers the extra list with the configurator. Neither the caches nor the current las
        /// change, so the list takes effect on a later SetRelease of a release that is not already
        /// cached.
        /// </summary>
        public void AddSpitalliste(string release, string burnr, string plz, string location, bool reference, string canton, params string[] splgs)
        {
            // the release of the list, not the grouper's own
            Bereich bereich;
            int year;
            string[] tokens = release.Split('_');
            // Only the first letters A, P and R are accepted; for example "P_2020" yields
            // Psychiatrie and year 2020.
            if (tokens[0] == "A")
            {
                bereich = Bereich.Akutsomatik;
            }
            else if (tokens[0] == "P")
            {
                bereich = Bereich.Psychiatrie;
            }
            else if (tokens[0] == "R")
            {
                bereich = Bereich.Rehabilitation;
            }
            else
            {
                throw new Exception("Invalid release " + release);
            }

            // A release with no underscore has no tokens[1]; that IndexOutOfRange, like a year
            // that is not numeric, is caught here and rethrown as the same "Invalid release"
            // error.
            try
            {
                year = Int32.Parse(tokens[1]);
            }
            catch (Exception)
            {
                throw new Exception("Invalid release " + release);
            }

            configurator.WithSpitalliste(bereich, year, burnr, plz, location, reference, canton, splgs);
        }

        public void SetKantonOverride(string kantonOverride)
        {
            this.kantonOverride = kantonOverride;
        }

        /// <summary>
        /// Expects "&lt;letter&gt;_&lt;year&gt;" with an optional "_&lt;addinfo&gt;", e.g.
        /// "A_2017_mfzo" gives Akutsomatik, 2017 and addinfo "mfzo". Tokens after the third are
        /// ignored, and bereich and year are overwritten before any lookup can fail.
        /// </summary>
        public void SetRelease(string release)
        {
            string[] tokens = release.Split('_');
            if (tokens[0] == "A")
            {
                bereich = Bereich.Akutsomatik;
            }
            else if (tokens[0] == "P")
            {
                bereich = Bereich.Psychiatrie;
            }
            else if (tokens[0] == "R")
            {
                bereich = Bereich.Rehabilitation;
            }
            else
            {
                throw new Exception("Invalid release " + release);
            }

            try
            {
                year = Int32.Parse(tokens[1]);
            }
            catch (Exception)
            {
                throw new Exception("Invalid release " + release);
            }

            string addinfo = "";
            if (tokens.Length > 2)
            {
                addinfo = tokens[2];
            }

            // The definition and the list are cached independently under the same key, so a
            // release whose list lookup fails can still have its definition cached.
            if (defCache.ContainsKey(release))
            {
                this.def = defCache[release];
            }
            else
            {
                // When nothing is found the exception leaves defCache untouched for this release,
                // so a later call retries the configurator.
                SplgDefinition? spdef = configurator.FindDefinition(bereich, year, addinfo);
                if (spdef == null)
                    throw new Exception("Invalid release " + release + ", no def found");
                this.def = spdef;
                defCache[release] = this.def;
            }

            if (slCache.ContainsKey(release))
            {
                this.las = slCache[release];
            }
            else
            {
                // This runs after this.def has already been switched and cached, so a throw here
                // leaves the new def in place next to the previous las.
                Spitalliste? spliste = configurator.FindSpitallisten(bereich, year, addinfo);
                if (spliste == null)
                    throw new Exception("Invalid release " + release + ", cannot load sl");

                this.las = spliste;
                slCache[release] = this.las;
            }

            // The code index must be rebuilt from the new def before any Group call; the licence
            // check then runs with the major version, the Bereich and the definition.
            InitCodesMap();
            lic.Check(Version.GetMajor(), bereich, def);
        }

        /// <summary>
        /// Installs a definition and list directly, without the configurator or the caches, then
        /// rebuilds the code index and checks the licence exactly as SetRelease does.
        /// </summary>
        public void SetConfig(Bereich bereich, SplgDefinition def, Spitalliste las)
        {
            this.bereich = bereich;
            this.def = def;
            this.las = las;

            InitCodesMap();
            lic.Check(Version.GetMajor(), bereich, def);
        }

        private Grouper(string licfile) : this(new GrouperLicense(licfile), Configurator.Create()) { }

        /// <summary>
        /// kantonOverride already defaults to "" in its field initializer; here it is set to ""
        /// again explicitly.
        /// </summary>
        private Grouper(GrouperLicense lic, Configurator configurator)
        {
            this.lic = lic;
            this.configurator = configurator;
            kantonOverride = "";
        }

        /// <summary>
        /// codes maps "&lt;CatalogType&gt;_&lt;name&gt;" (e.g. "CHOP_123") to every Code object
        /// with that catalog and name, since one code can sit in groups of several rules and SPLGs.
        /// adcodes keeps one AD Code per name, and the last one seen wins.
        /// </summary>
        private SortedDictionary<string, List<Code>> codes = new SortedDictionary<string, List<Code>>();
        private SortedDictionary<string, Code> adcodes = new SortedDictionary<string, Code>();

        /// <summary>
        /// Walks def's SPLGs, rules, groups and codes to fill both indexes; both are cleared first
        /// so codes from a previous release cannot leak through, and a null def leaves them empty.
        /// </summary>
        private void InitCodesMap()
        {
            codes.Clear();
            adcodes.Clear();
            if (def == null) return;
            foreach (SPLG splg in def.GetAllSPLGs())
            {
                foreach (Rule rule in splg.rules.Values)
                {
                    foreach (Group group in rule.groups.Values)
                    {
                        foreach (Code code in group.codes.Values)
                        {
                            string catalogcode = code.catalogType.ToString() + "_" + code.name;
                            if (!codes.ContainsKey(catalogcode))
                            {
                                codes[catalogcode] = new List<Code>();
                            }
                            codes[catalogcode].Add(code);

                            // Only AD codes go into adcodes, keyed by bare name because
                            // MatchingADCodes and the lactrl checks pick them by name prefix
                            // (Alter, Tage, SSW, GGW, DMB, Freiwilligkeit).
                            if (code.catalogType == CatalogType.AD)
                            {
                                adcodes[code.name] = code;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the four stages in a fixed order. CalculateLGs sets result.splg, result.lgs and
        /// result.quer, and CalculateLC reads result.splg and result.quer, so the LG stage must
        /// stay first.
        /// </summary>
        public Result Group(Falldaten fall)
        {
            // kanton has to be resolved before anything else, because GetStatus below and every
            // HasLA call in the stages read the field rather than the case.
            kanton = GetKanton(fall);
            lic.Check(Version.GetMajor(), bereich, def);

            // The list status for hospital, postcode and canton is stored as its integer value on
            // the result; CalculateLC does its own, more detailed status lookup later.
            int splgState = (int)las.GetStatus(fall.burnr, fall.plz, kanton);
            Result result = new Result(fall.fallid, splgState);
            result.defversion = def.defVersion;
            result.spitallisten = las.filenames;
            result.zusatz = fall.zusatz;

            // Only the first diagnosis and first treatment are inspected: a case is rejected when
            // each list is empty or starts with an empty code, even if later entries are filled.
            if ((fall.diagnosen.Count == 0 || fall.diagnosen[0].code == "") && (fall.behandlungen.Count == 0 || fall.behandlungen[0].code == ""))
            {
                result.errorcode.Add(new ErrorCode("e", 1001));
                result.lactrl = 99;
                result.splg = "BP";
                return result;
            }

            // Both ages are parsed once and passed to every stage. ParseAgeY falls back to 50 and
            // ParseAgeD to 0 when a value is missing, and warnings are appended to result here.
            int agey = ParseAgeY(fall, result);
            int aged = ParseAgeD(fall, result);

            CalculateLGs(fall, agey, aged, result);
            CalculateMFZS(fall, agey, aged, result);
            CalculateMFZO(fall, agey, aged, result);
            CalculateLC(fall, agey, aged, result);

            return result;
        }

        /// <summary>
        /// Collects codes with CodeFilterLC, which drops codes flagged lc, keeps the triggered
        /// rules and gets their SPLG names in ascending priority. The first name decides
        /// result.splg; the others fill result.lgs and result.quer.
        /// </summary>
        private void CalculateLGs(Falldaten fall, int agey, int aged, Result result)
        {
            Dictionary<string, GRule> rules = CollectCodesGroupsRules(fall, result, new CodeFilterLC());

            // Warning 32 is only recorded; grouping continues, and with no rules the case ends up
            // as BP below.
            if (rules.Count == 0)
                result.errorcode.Add(new ErrorCode("w", 32));

            SortedDictionary<string, GRule> triggeredRules = GetTriggeredRules(rules, agey, aged);

            List<string> lgs = GetLGs(triggeredRules);

            // Only the top-priority SPLG is considered for result.splg: if it is quer or avs the
            // result is BP, and the next SPLG in the list is not promoted.
            if (lgs.Count == 0) {
                result.splg = "BP";
            } else {
                SPLG? splg = def.GetSPLG(lgs[0]);
                if (!splg.quer && !splg.avs)
                {
                    result.splg = splg.display;
                }
                else
                {
                    result.splg = "BP";
                }
            }

            // The secondary SPLGs must be neither quer nor avs and must not exclude the chosen
            // main group, whose display value is what result.splg holds.
            foreach (string lg in lgs)
            {
                SPLG? splg = def.GetSPLG(lg);
                if (splg == null) continue;
                if (splg.quer) continue;
                if (splg.avs) continue;
                if (splg.excludes.Contains(result.splg)) continue;
                if (result.lgs.Contains(lg)) continue;

                result.lgs.Add(splg.display);
            }
            // BP is added so result.lgs is never empty.
            if (result.lgs.Count == 0)
                result.lgs.Add("BP");

            // quer SPLGs are collected the same way; avs is not checked here, and an empty quer
            // list gets no BP placeholder.
            foreach (string lg in lgs)
            {
                SPLG? splg = def.GetSPLG(lg);
                if (splg == null) continue;
                if (!splg.quer) continue;
                if (splg.excludes.Contains(result.splg)) continue;
                if (result.quer.Contains(lg)) continue;
                result.quer.Add(splg.display);
            }
        }

        /// <summary>
        /// Uses CodeFilterMFZS, which keeps only codes flagged mfzs. It records SPLG names, not
        /// display values, for every triggered SPLG that is not quer and has mfz_spital above zero.
        /// </summary>
        private void CalculateMFZS(Falldaten fall, int agey, int aged, Result result)
        {
            Dictionary<string, GRule> rules = CollectCodesGroupsRules(fall, result, new CodeFilterMFZS());
            SortedDictionary<string, GRule> triggeredRules = GetTriggeredRules(rules, agey, aged);

            List<string> lgs = GetLGs(triggeredRules);
            foreach (string lg in lgs)
            {
                SPLG? splg = def.GetSPLG(lg);
                if (splg != null && !splg.quer && splg.mfz_spital > 0)
                {
                    result.mfzs.Add(lg);
                }
            }
        }

        /// <summary>
        /// Compares strings: "A_2017" returns here, while "A_2017_mfzo" and "A_2019" go on.
        /// Definitions whose version does not start with "A" are skipped by the first test.
        /// </summary>
        private void CalculateMFZO(Falldaten fall, int agey, int aged, Result result)
        {
            if (!def.defVersion.StartsWith("A")) return;
            if (def.defVersion.CompareTo("A_2018") < 0 && def.defVersion != "A_2017_mfzo") return;

            // Uses CodeFilterMFZO, so only codes flagged mfzo reach the rules and operator lists
            // used for the points below.
            Dictionary<string, GRule> rules = CollectCodesGroupsRules(fall, result, new CodeFilterMFZO());
            SortedDictionary<string, GRule> triggeredRules = GetTriggeredRules(rules, agey, aged);

            List<string> lgs = GetLGs(triggeredRules);
            foreach (string lg in lgs)
            {
                // Being listed in mfzo depends only on mfz_operateur; the points below are worked
                // out for every triggered SPLG, whether or not it is listed.
                if (def.GetSPLG(lg).mfz_operateur > 0)
                {
                    result.mfzo.Add(lg);
                }

                // factor, op1 and op2 are reset for each SPLG, so operators and the laterality
                // factor never carry over from one SPLG to the next.
                double factor = 1;
                OpStateOperateur? op1 = null;
                OpStateOperateur? op2 = null;
                foreach (GRule rule in triggeredRules.Values)
                {
                    if (rule.rule.splg.name != lg) continue;

                    // A rule yields factor 2 only when every one of its groups consolidates to
                    // laterality "0"; a group with no codes stays "" and so counts as not "0".
                    // factor keeps the largest value over this SPLG's rules.
                    bool op1default = true;
                    foreach (GGroup group in rule.groups.Values)
                    {
                        string lat = "";
                        foreach (GCode co in group.codes.Values)
                        {
                            lat = ConsolidateLaterality(co.laterality, lat);
                        }
                        if (lat != "0")
                        {
                            op1default = false;
                            break;
                        }
                    }
                    factor = Math.Max(op1default ? 2 : 1, factor);

                    foreach (GGroup group in rule.groups.Values)
                    {
                        foreach (GCode code in group.codes.Values)
                        {
                            // The first two operators with a non-empty GLN, in rule, group and
                            // code order, become op1 and op2; any further operators are ignored.
                            foreach (Operateur op in code.operateure)
                            {
                                if (op.gln == null) continue;
                                if (op.gln == "") continue;
                                if (op1 == null)
                                {
                                    op1 = new OpStateOperateur(op.gln, op.funktion, op.zulassung);
                                }
                                else if (op2 == null)
                                {
                                    op2 = new OpStateOperateur(op.gln, op.funktion, op.zulassung);
                                }
                            }
                        }
                    }
                }

                if (op1 != null) op1.SetSeitigkeitsFaktor(factor);
                if (op2 != null) op2.SetSeitigkeitsFaktor(factor);

                OpState opstate = new OpState(op1, op2);
                if (opstate.IsEmpty()) continue;
                // When both slots hold the same GLN the second is dropped, so one surgeon is not
                // scored twice.
                if (opstate.Has2() && opstate.Gln2() == opstate.Gln1()) opstate.secondaryOp = null;
                // Swaps the slots so that an operator with funktion "1" becomes primary when the
                // first one found has funktion "2".
                if (opstate.Has1() && opstate.Has2() && opstate.Hasfkt1("2") && opstate.Hasfkt2("1"))
                    opstate.SwitchOperateure();

                if (opstate.Has1())
                {
                    // Only zulassung "1" counts as approved; any other value, including the "1"
                    // default that ProcessCode sets when none is given, is what decides z1 and z2.
                    opstate.r1 = opstate.primaryOp.GetFunktion();
                    opstate.z1 = opstate.primaryOp.GetZulassung() == "1";
                }
                if (opstate.Has2())
                {
                    opstate.r2 = opstate.secondaryOp.GetFunktion();
                    opstate.z2 = opstate.secondaryOp.GetZulassung() == "1";
                }

                if (!opstate.Has1() && !opstate.Has2()) continue;

                // A lone operator is scored as if the second had no approval, so GetPunkte1(z1,
                // false) gives 1 when approved and 0 when not.
                if (opstate.Has1() && !opstate.Has2())
                {
                    double punkte1 = GetPunkte1(opstate.z1, false);
                    opstate.primaryOp.SetPunkte(punkte1);
                }
                else
                {
                    // With two operators both approved, each gets 0.5. With only the second
                    // approved, the primary still gets 1 from GetPunkte1 and the secondary 1 from
                    // GetPunkte2.
                    double punkte1 = GetPunkte1(opstate.z1, opstate.z2);
                    double punkte2 = GetPunkte2(opstate.z1, opstate.z2);
                    opstate.primaryOp.SetPunkte(punkte1);
                    opstate.secondaryOp.SetPunkte(punkte2);
                }

                if (opstate.Has1())
                {
                    // The stored points are the share times the laterality factor, e.g. 0.5 × 2 =
                    // 1.0 for each of two approved operators on a rule whose groups all
                    // consolidate to "0".
                    result.points.Add(new MFZOPoints(opstate.Gln1(), lg, opstate.primaryOp.GetPunkte() * opstate.primaryOp.GetFaktor()));
                }
                if (opstate.Has2())
                {
                    result.points.Add(new MFZOPoints(opstate.Gln2(), lg, opstate.secondaryOp.GetPunkte() * opstate.secondaryOp.GetFaktor()));
                }
            }
        }

        /// <summary>
        /// Points for the primary operator: 0 when neither is approved, 1 when exactly one is, 0.5
        /// when both are.
        /// </summary>
        private double GetPunkte1(bool z1, bool z2)
        {
            if (!z1 && !z2) return 0;
            if (z1 && !z2) return 1;
            if (!z1 && z2) return 1;
            if (z1 && z2) return 0.5;
            return 0;
        }

        /// <summary>
        /// Points for the secondary operator: 1 only when it alone is approved, 0.5 when both are,
        /// otherwise 0.
        /// </summary>
        private double GetPunkte2(bool z1, bool z2)
        {
            if (!z1 && !z2) return 0;
            if (z1 && !z2) return 0;
            if (!z1 && z2) return 1;
            if (z1 && z2) return 0.5;
            return 0;
        }

        /// <summary>
        /// Uses only the first eight characters as yyyyMMdd in the invariant culture; anything that
        /// does not parse becomes DateTime.MinValue instead of throwing.
        /// </summary>
        private DateTime ParseDate(string date)
        {
            if (date.Length > 8) date = date.Substring(0, 8);
            try
            {
                return DateTime.ParseExact(date, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                return new DateTime();
            }
        }

        /// <summary>
        /// Asks the list whether the case's hospital, postcode and site hold an LA for the SPLG in
        /// the canton resolved by Group. The lookup is undated when austritt is empty and otherwise
        /// dated at the discharge day. SPLG names starting with "BP", and "NLG", also count as
        /// covered when the hospital holds "BPN".
        /// </summary>
        private bool HasLA(Falldaten fall, string splg)
        {
            if (fall.austritt == "")
            {
                if (las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, splg)) return true;
            }
            else
            {
                DateTime date = ParseDate(fall.austritt);
                if (las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, splg, DateOnly.FromDateTime(date))) return true;
            }

            if (splg.StartsWith("BP") || splg == "NLG")
            {
                return las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, "BPN");
            }
            return false;
        }

        /// <summary>
        /// Returns the sorted, de-duplicated names of the SPLGs whose groups contain the code,
        /// leaving out stop groups; an unknown code gives an empty set.
        /// </summary>
        private SortedSet<string> GetSPLGsForCode(CatalogType catalog, string codename)
        {
            SortedSet<string> result = new SortedSet<string>();
            string catalogcode = catalog.ToString() + "_" + codename;
            if (codes.ContainsKey(catalogcode))
            {
                foreach (Code code in codes[catalogcode])
                {
                    if (code.group.stop) continue;
                    result.Add(code.group.rule.splg.name);
                }
            }
            return result;
        }

        /// <summary>
        /// Pads on the right, so an 8-digit day value becomes 14 characters with six trailing '0',
        /// which parses as midnight under yyyyMMddHHmmss.
        /// </summary>
        private String Fill(string s, char fill, int length)
        {
            while (s.Length < length)
            {
                s += fill.ToString();
            }
            return s;
        }

        /// <summary>
        /// Looks only at movements whose art is "1" and checks each against the hospital of that
        /// movement. A temporary case carries the movement's burnr with empty postcode and site,
        /// while the canton still comes from the kanton field.
        /// </summary>
        private void CheckEpisodes(Falldaten fall, Result result, bool hasPrimaryLA, Dictionary<int, SortedSet<string>> lcstates)
        {
            bool hasEpisodes = false;
            foreach (FalldatenPatientenbewegung episode in fall.bewegungen)
            {
                if (episode.art != "1") continue;
                hasEpisodes = true;

                Falldaten tempfall = new Falldaten();
                tempfall.burnr = episode.burnr;
                tempfall.plz = "";
                tempfall.standort = "";
                tempfall.austritt = fall.austritt;
                tempfall.wohnkanton = fall.wohnkanton;

                try
                {
                    // If either bound fails to parse, the catch below skips this movement;
                    // hasEpisodes is already true, so it still counts toward state 12 or 13.
                    DateTime fromDate = DateTime.ParseExact(Fill(episode.beginn, '0', 14), "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                    DateTime toDate = DateTime.ParseExact(Fill(episode.ende, '0', 14), "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);

                    SortedSet<string> codes = new SortedSet<string>();
                    foreach (FalldatenBehandlung behandlung in fall.behandlungen)
                    {
                        DateTime? date = null;
                        try
                        {
                            // Treatments whose start fails to parse are skipped; the rest are kept
                            // only when they start within the movement's bounds, both ends
                            // included.
                            date = DateTime.ParseExact(Fill(behandlung.beginn, '0', 14), "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                        }
                        catch (Exception ex) { continue; }
                        if (date == null) continue;
                        if (date < fromDate) continue;
                        if (date > toDate) continue;

                        SortedSet<string> splgs = GetSPLGsForCode(CatalogType.CHOP, behandlung.code);
                        if (splgs.Count == 0) continue;

                        // A treatment counts when none of its SPLGs has an LA at the movement's
                        // hospital; treatments mapping to no SPLG were already skipped above.
                        bool foundPrimaryLA = false;
                        foreach (string splg in splgs)
                        {
                            if (HasLA(tempfall, splg))
                            {
                                foundPrimaryLA = true;
                                break;
                            }
                        }
                        if (!foundPrimaryLA)
                        {
                            codes.Add(behandlung.code);
                        }
                    }
                    if (codes.Count > 0)
                    {
                        // The first movement that yields such codes sets state 43 and ends the
                        // method, so states 12 and 13 are never set in that case.
                        lcstates[43] = codes;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // nothing
                }
            }

            // Reached only when no movement produced state 43; hasPrimaryLA comes from the
            // caller's branch on whether the main SPLG has an LA.
            if (hasEpisodes)
            {
                if (hasPrimaryLA)
                {
                    lcstates[13] = new SortedSet<string>(); // all specialty codes should have LA
                }
                else
                {
                    lcstates[12] = new SortedSet<string>(); // no specialty codes should have LA
                }
            }
        }

        /// <summary>
        /// Records state 30 with the codes from GetCodesForSPLG, but only when at least one code
        /// was found.
        /// </summary>
        private void Check30(Falldaten fall, Result result, Dictionary<int, SortedSet<string>> lcstates)
        {
            SortedSet<string> codes = GetCodesForSPLG(fall, result);
            if (codes.Count > 0) lcstates[30] = codes;
        }

        /// <summary>
        /// Looks at each treatment and then each diagnosis that maps to the main SPLG. State 10 is
        /// set only if every one of them also maps to another SPLG with an LA; the first code
        /// without such an alternative ends the method with no state, even if earlier codes were
        /// collected.
        /// </summary>
        private void Check10AlternateSPLG(Falldaten fall, Result result, Dictionary<int, SortedSet<string>> lcstates)
        {
            SortedSet<string> codes = new SortedSet<string>();
            foreach (FalldatenBehandlung behandlung in fall.behandlungen)
            {
                SortedSet<string> splgs = GetSPLGsForCode(CatalogType.CHOP, behandlung.code);
                if (!splgs.Contains(result.splg)) continue; // difference

                bool hasOtherSPLG = false;
                foreach (string splg in splgs)
                {
                    if (splg == result.splg) continue;

                    // this code calculates to an other SPLG with existing LA
                    if (HasLA(fall, splg))
                    {
                        hasOtherSPLG = true;
                        break;
                    }
                }

                if (!hasOtherSPLG)
                {
                    // specialty splg should not calculate
                    return;
                }

                // other splg found while specialty splg contains a difference code -> no difference
                codes.Add(behandlung.code);
            }

            // do the same for diagnoses
            foreach (FalldatenDiagnose diagnose in fall.diagnosen)
            {
                SortedSet<string> splgs = GetSPLGsForCode(CatalogType.ICD, diagnose.code);
                if (!splgs.Contains(result.splg)) continue; // difference

                bool hasOtherSPLG = false;
                foreach (string splg in splgs)
                {
                    if (splg == result.splg) continue;

                    // this code calculates to an other SPLG with existing LA
                    if (HasLA(fall, splg))
                    {
                        hasOtherSPLG = true;
                        break;
                    }
                }

                if (!hasOtherSPLG)
                {
                    // specialty splg should not calculate
                    return;
                }

                // other splg found while specialty splg contains a difference code -> no difference
                codes.Add(diagnose.code);
            }

            if (codes.Count > 0) lcstates[10] = codes;
        }

        /// <summary>
        /// State 11 needs every treatment that maps to the main SPLG to have ambExt "3"; one that
        /// does not ends the method with no state. Diagnoses are not checked.
        /// </summary>
        private void Check11AmbExt(Falldaten fall, Result result, Dictionary<int, SortedSet<string>> lcstates)
        {
            SortedSet<string> codes = new SortedSet<string>();
            foreach (FalldatenBehandlung behandlung in fall.behandlungen)
            {
                SortedSet<string> splgs = GetSPLGsForCode(CatalogType.CHOP, behandlung.code);
                if (!splgs.Contains(result.splg)) continue; // difference
                if (behandlung.ambExt != "3") return;
                codes.Add(behandlung.code);
            }
            if (codes.Count > 0) lcstates[11] = codes;
        }

        /// <summary>
        /// Collects the case codes that support the main SPLG without any LA backing them.
        /// Treatments and diagnoses that map to the main SPLG count only when none of their SPLGs,
        /// the main one included, has an LA. Treatments with ambExt "3" are also dropped.
        /// </summary>
        private SortedSet<string> GetCodesForSPLG(Falldaten fall, Result result)
        {
            SortedSet<string> codes = new SortedSet<string>();

            foreach (FalldatenBehandlung behandlung in fall.behandlungen)
            {
                SortedSet<string> splgs = GetSPLGsForCode(CatalogType.CHOP, behandlung.code);
                if (!splgs.Contains(result.splg)) continue;
                bool hasSPLG = false;
                foreach (string s in splgs)
                {
                    if (HasLA(fall, s))
                    {
                        hasSPLG = true;
                        break;
                    }
                }
                if (hasSPLG) continue;
                if (behandlung.ambExt == "3") continue;

                codes.Add(behandlung.code);
            }

            foreach (FalldatenDiagnose diagnose in fall.diagnosen)
            {
                SortedSet<string> splgs = GetSPLGsForCode(CatalogType.ICD, diagnose.code);
                if (!splgs.Contains(result.splg)) continue;
                bool hasSPLG = false;
                foreach (string s in splgs)
                {
                    if (HasLA(fall, s))
                    {
                        hasSPLG = true;
                        break;
                    }
                }
                if (hasSPLG) continue;

                codes.Add(diagnose.code);
            }

            // For each AD name with this prefix, every Code under it that belongs to the main SPLG
            // is tested on the half-open range [min_value, max_value), e.g. min 0 and max 37 match
            // 36 but not 37; a missing SSW parses as -1.
            foreach (string code in adcodes.Keys)
            {
                if (!code.StartsWith("SSW")) continue;
                if (!this.codes.ContainsKey("AD_" + code)) continue;
                foreach (Code c in this.codes["AD_" + code])
                {
                    if (c.group.rule.splg.name != result.splg) continue;
                    int value = ParseSSW(fall, result);
                    if (c.min_value <= value && value < c.max_value)
                    {
                        codes.Add(c.name);
                    }
                }
            }

            // Same range test for birth-weight codes, whose missing value is also -1.
            foreach (string code in adcodes.Keys)
            {
                if (!code.StartsWith("GGW")) continue;
                if (!this.codes.ContainsKey("AD_" + code)) continue;
                foreach (Code c in this.codes["AD_" + code])
                {
                    if (c.group.rule.splg.name != result.splg) continue;
                    int value = ParseGGW(fall, result);
                    if (c.min_value <= value && value < c.max_value)
                    {
                        codes.Add(c.name);
                    }
                }
            }

            // Same range test for the DMB codes.
            foreach (string code in adcodes.Keys)
            {
                if (!code.StartsWith("DMB")) continue;
                if (!this.codes.ContainsKey("AD_" + code)) continue;
                foreach (Code c in this.codes["AD_" + code])
                {
                    if (c.group.rule.splg.name != result.splg) continue;
                    int value = ParseDMB(fall, result);
                    if (c.min_value <= value && value < c.max_value)
                    {
                        codes.Add(c.name);
                    }
                }
            }

            return codes;
        }

        /// <summary>
        /// Used when the main SPLG does have an LA. It collects treatments that do not map to the
        /// main SPLG but do map to an SPLG triggered in the unfiltered run, and where none of their
        /// SPLGs has an LA.
        /// </summary>
        private void Check40AlternateTriggerNoLA(Falldaten fall, Result result, List<string> triggeredlgs, Dictionary<int, SortedSet<string>> lcstates)
        {
            SortedSet<string> codes = new SortedSet<string>();
            foreach (FalldatenBehandlung behandlung in fall.behandlungen)
            {
                SortedSet<string> splgs = GetSPLGsForCode(CatalogType.CHOP, behandlung.code);
                if (splgs.Contains(result.splg)) continue; // same result as normal LC
                if (splgs.Count == 0) continue;

                bool hasSPLG = false;
                foreach (string splg in splgs)
                {
                    if (triggeredlgs.Contains(splg))
                    {
                        hasSPLG = true;
                        break;
                    }
                }
                if (!hasSPLG) continue;

                bool hasOtherSPLGLA = false;
                foreach (string splg in splgs)
                {
                    if (HasLA(fall, splg))
                    {
                        hasOtherSPLGLA = true;
                        break;
                    }
                }

                if (!hasOtherSPLGLA)
                {
                    codes.Add(behandlung.code);
                }
            }

            // AD codes here are taken from any SPLG, not only the main one, and the LA test calls
            // las.HasLA directly: undated and without the "BPN" fallback that HasLA applies.
            foreach (string code in adcodes.Keys)
            {
                if (!code.StartsWith("SSW")) continue;
                if (!this.codes.ContainsKey("AD_" + code)) continue;
                foreach (Code c in this.codes["AD_" + code])
                {
                    int value = ParseSSW(fall, result);
                    if (c.min_value <= value && value < c.max_value)
                    {
                        string splg = c.group.rule.splg.name;
                        if (triggeredlgs.Contains(c.group.rule.splg.name) && !las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, splg))
                        {
                            codes.Add(c.name);
                        }
                    }
                }
            }

            foreach (string code in adcodes.Keys)
            {
                if (!code.StartsWith("GGW")) continue;
                if (!this.codes.ContainsKey("AD_" + code)) continue;
                foreach (Code c in this.codes["AD_" + code])
                {
                    int value = ParseGGW(fall, result);
                    if (c.min_value <= value && value < c.max_value)
                    {
                        string splg = c.group.rule.splg.name;
                        if (triggeredlgs.Contains(c.group.rule.splg.name) && !las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, splg))
                        {
                            codes.Add(c.name);
                        }
                    }
                }
            }

            foreach (string code in adcodes.Keys)
            {
                if (!code.StartsWith("DMB")) continue;
                if (!this.codes.ContainsKey("AD_" + code)) continue;
                foreach (Code c in this.codes["AD_" + code])
                {
                    int value = ParseDMB(fall, result);
                    if (c.min_value <= value && value < c.max_value)
                    {
                        string splg = c.group.rule.splg.name;
                        if (triggeredlgs.Contains(c.group.rule.splg.name) && !las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, splg))
                        {
                            codes.Add(c.name);
                        }
                    }
                }
            }

            if (codes.Count > 0) lcstates[40] = codes;
        }

        /// <summary>
        /// Records every treatment and diagnosis that maps to "BPM" without looking at any LA;
        /// callers reach it only when IsBPE is true.
        /// </summary>
        private void Check41ElectiveBPM(Falldaten fall, Result result, Dictionary<int, SortedSet<string>> lcstates)
        {
            SortedSet<string> codes = new SortedSet<string>();
            foreach (FalldatenBehandlung behandlung in fall.behandlungen)
            {
                SortedSet<string> splgs = GetSPLGsForCode(CatalogType.CHOP, behandlung.code);
                if (splgs.Contains("BPM"))
                {
                    codes.Add(behandlung.code);
                }
            }

            // same for diagnoses
            foreach (FalldatenDiagnose diagnose in fall.diagnosen)
            {
                SortedSet<string> splgs = GetSPLGsForCode(CatalogType.ICD, diagnose.code);
                if (splgs.Contains("BPM"))
                {
                    codes.Add(diagnose.code);
                }
            }

            if (codes.Count > 0) lcstates[41] = codes;
        }

        /// <summary>
        /// Records treatments that map to any SPLG whose name starts with "BPE" for which HasLA
        /// fails; a treatment is added once even if several such SPLGs match.
        /// </summary>
        private void Check42ElectiveBPE(Falldaten fall, Result result, Dictionary<int, SortedSet<string>> lcstates)
        {
            SortedSet<string> codes = new SortedSet<string>();
            foreach (FalldatenBehandlung behandlung in fall.behandlungen)
            {
                SortedSet<string> splgs = GetSPLGsForCode(CatalogType.CHOP, behandlung.code);
                foreach (string splg in splgs)
                {
                    if (!splg.StartsWith("BPE")) continue;
                    if (!HasLA(fall, splg))
                    {
                        codes.Add(behandlung.code);
                    }
                }
            }

            // same for diagnoses
            foreach (FalldatenDiagnose diagnose in fall.diagnosen)
            {
                SortedSet<string> splgs = GetSPLGsForCode(CatalogType.ICD, diagnose.code);
                foreach (string splg in splgs)
                {
                    if (!splg.StartsWith("BPE")) continue;
                    if (!HasLA(fall, splg))
                    {
                        codes.Add(splg);
                    }
                }
            }

            if (codes.Count > 0) lcstates[42] = codes;
        }

        /// <summary>
        /// Gathers every treatment and diagnosis that maps to the given quer SPLG, whatever its LA,
        /// together with the AD codes of that SPLG. Six AD prefixes are checked, two more than
        /// GetCodesForSPLG.
        /// </summary>
        private SortedSet<string> GetCodesForQUER(Falldaten fall, Result result, string quer)
        {
            SortedSet<string> codes = new SortedSet<string>();

            // find the behandlungen matching the quer
            foreach (FalldatenBehandlung behandlung in fall.behandlungen)
            {
                SortedSet<string> splgs = GetSPLGsForCode(CatalogType.CHOP, behandlung.code);
                if (!splgs.Contains(quer)) continue;
                codes.Add(behandlung.code);
            }

            foreach (FalldatenDiagnose diagnose in fall.diagnosen)
            {
                SortedSet<string> splgs = GetSPLGsForCode(CatalogType.ICD, diagnose.code);
                if (!splgs.Contains(quer)) continue;
                codes.Add(diagnose.code);
            }

            foreach (string code in adcodes.Keys)
            {
                if (!code.StartsWith("SSW")) continue;
                if (!this.codes.ContainsKey("AD_" + code)) continue;
                foreach (Code c in this.codes["AD_" + code])
                {
                    if (c.group.rule.splg.name != quer) continue;
                    int value = ParseSSW(fall, result);
                    if (c.min_value <= value && value < c.max_value)
                    {
                        codes.Add(c.name);
                    }
                }
            }

            foreach (string code in adcodes.Keys)
            {
                if (!code.StartsWith("GGW")) continue;
                if (!this.codes.ContainsKey("AD_" + code)) continue;
                foreach (Code c in this.codes["AD_" + code])
                {
                    if (c.group.rule.splg.name != quer) continue;
                    int value = ParseGGW(fall, result);
                    if (c.min_value <= value && value < c.max_value)
                    {
                        codes.Add(c.name);
                    }
                }
            }

            foreach (string code in adcodes.Keys)
            {
                if (!code.StartsWith("DMB")) continue;
                if (!this.codes.ContainsKey("AD_" + code)) continue;
                foreach (Code c in this.codes["AD_" + code])
                {
                    if (c.group.rule.splg.name != quer) continue;
                    int value = ParseDMB(fall, result);
                    if (c.min_value <= value && value < c.max_value)
                    {
                        codes.Add(c.name);
                    }
                }
            }

            // Age-in-years codes go through the same half-open range test; a missing age counts as
            // 50, the default from ParseAgeY.
            foreach (string code in adcodes.Keys)
            {
                if (!code.StartsWith("Alter")) continue;
                if (!this.codes.ContainsKey("AD_" + code)) continue;
                foreach (Code c in this.codes["AD_" + code])
                {
                    if (c.group.rule.splg.name != quer) continue;
                    int value = ParseAgeY(fall, result);
                    if (c.min_value <= value && value < c.max_value)
                    {
                        codes.Add(c.name);
                    }
                }
            }

            foreach (string code in adcodes.Keys)
            {
                if (!code.StartsWith("Tage")) continue;
                if (!this.codes.ContainsKey("AD_" + code)) continue;
                foreach (Code c in this.codes["AD_" + code])
                {
                    if (c.group.rule.splg.name != quer) continue;
                    int value = ParseAgeD(fall, result);
                    if (c.min_value <= value && value < c.max_value)
                    {
                        codes.Add(c.name);
                    }
                }
            }

            // A missing Freiwilligkeit value parses as -1 and so only matches ranges that start at
            // or below -1.
            foreach (string code in adcodes.Keys)
            {
                if (!code.StartsWith("Freiwilligkeit")) continue;
                if (!this.codes.ContainsKey("AD_" + code)) continue;
                foreach (Code c in this.codes["AD_" + code])
                {
                    if (c.group.rule.splg.name != quer) continue;
                    int value = ParseFreiwilligkeit(fall, result);
                    if (c.min_value <= value && value < c.max_value)
                    {
                        codes.Add(c.name);
                    }
                }
            }
            return codes;
        }

        /// <summary>
        /// Tries list status lookups from the most to the least specific: hospital, postcode and
        /// site; then without the site; then a one-character site padded with "0" (e.g. "3" becomes
        /// "03"); then the hospital alone with an empty postcode.
        /// </summary>
        private void CalculateLC(Falldaten fall, int agey, int aged, Result result)
        {
            ListState lsstate = las.GetStatus(fall.burnr, fall.plz, fall.standort, kanton);
            if (lsstate == ListState.NO_LIST_EXISTS)
            {
                lsstate = las.GetStatus(fall.burnr, fall.plz, kanton);
            }
            if (lsstate == ListState.NO_LIST_EXISTS && fall.standort != null && fall.standort.Length == 1)
            {
                lsstate = las.GetStatus(fall.burnr, fall.plz, "0" + fall.standort, kanton);
            }
            if (lsstate == ListState.NO_LIST_EXISTS)
            {
                lsstate = las.GetStatus(fall.burnr, "", kanton);
            }

            Dictionary<int, SortedSet<string>> lcstates = new Dictionary<int, SortedSet<string>>();
            // Without any list, lactrl is 99 and no checks run.
            if (lsstate == ListState.NO_LIST_EXISTS)
            {
                result.lactrl = 99;
                lcstates[99] = new SortedSet<string>();
            }
            else
            {
                // lactrl starts at 0 and the code list is emptied, so each call fills them from
                // scratch.
                result.lactrl = 0;
                result.lactrlcodes.Clear();
                // A main group of NLG keeps lactrl 0 and skips every check.
                if (result.splg == "NLG")
                {
                    lcstates[0] = new SortedSet<string>();
                }
                else
                {
                    // The unfiltered run gives every SPLG the case triggers. Only Check40 uses it,
                    // to find treatments that point to a triggered SPLG other than the main one.
                    Dictionary<string, GRule> rulesLC = CollectCodesGroupsRules(fall, result, new CodeFilterAll());
                    SortedDictionary<string, GRule> triggeredRulesLC = GetTriggeredRules(rulesLC, agey, aged);
                    List<string> triggeredlgs = GetLGs(triggeredRulesLC);
                    // The checks split on whether the main SPLG itself has an LA; both branches
                    // run the episode check and, for a BPE-only hospital, the BPM and BPE checks.
                    if (!HasLA(fall, result.splg))
                    {
                        Check30(fall, result, lcstates);
                        Check10AlternateSPLG(fall, result, lcstates);
                        Check11AmbExt(fall, result, lcstates);
                        CheckEpisodes(fall, result, false, lcstates);

                        if (IsBPE(fall))
                        {
                            Check41ElectiveBPM(fall, result, lcstates);
                            Check42ElectiveBPE(fall, result, lcstates);
                        }
                    }
                    else
                    {
                        Check40AlternateTriggerNoLA(fall, result, triggeredlgs, lcstates);
                        CheckEpisodes(fall, result, true, lcstates);

                        if (IsBPE(fall))
                        {
                            Check41ElectiveBPM(fall, result, lcstates);
                            Check42ElectiveBPE(fall, result, lcstates);
                        }
                    }
                    // Only the first quer SPLG without an LA is used for state 31; later ones are
                    // not examined.
                    foreach (string quer in result.quer)
                    {
                        if (!HasLA(fall, quer))
                        {
                            lcstates[31] = GetCodesForQUER(fall, result, quer);
                            break;
                        }
                    }

                    // hack to set A_KINB and A_KINC
                    if (bereich == Bereich.Akutsomatik)
                    {
                        // Only for Akutsomatik, and only when the hospital lacks KINC. With
                        // neither KINC nor KINB, a patient under 16 years gets state 50 with
                        // "age16".
                        if (!las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, "KINC"))
                        {
                            if (!las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, "KINB"))
                            {
                                // No KINB
                                if (agey < 16)
                                {
                                    SortedSet<string> ages = new SortedSet<string>();
                                    ages.Add("age16");
                                    lcstates[50] = ages;
                                }
                            }
                            else
                            {
                                // KINB only
                                SortedSet<string> ages = new SortedSet<string>();
                                // With KINB but not KINC, each known treatment code is checked
                                // against its own min_alter, or 16 when that is -1. For a
                                // 10-year-old, min_alter -1 adds "age16" and min_alter 6 adds
                                // nothing.
                                foreach (FalldatenBehandlung behandlung in fall.behandlungen)
                                {
                                    string catalogcode = "CHOP_" + behandlung.code;
                                    if (!codes.ContainsKey(catalogcode)) continue;
                                    foreach (Code code in codes[catalogcode])
                                    {
                                        int min_alter = code.min_alter == -1 ? 16 : code.min_alter;

                                        if (agey < min_alter)
                                        {
                                            ages.Add("age" + min_alter.ToString());
                                        }
                                    }
                                }
                                if (ages.Count > 0) lcstates[50] = ages;
                            }
                        }
                    }

                    // State 12 or 13 from CheckEpisodes blocks the selection below, which leaves
                    // lactrl at 0 with no codes.
                    if (!lcstates.ContainsKey(12) && !lcstates.ContainsKey(13))
                    {
                        if (!HasLA(fall, result.splg))
                        {
                            // Without an LA for the main SPLG, the first state found in this order
                            // becomes lactrl and supplies the codes: 31, 41, 42, 50, 10, 11, 30.
                            foreach (int state in new int[] { 31, 41, 42, 50, 10, 11, 30 })
                            {
                                if (lcstates.ContainsKey(state))
                                {
                                    result.lactrl = state;
                                    foreach (string code in lcstates[state])
                                    {
                                        result.lactrlcodes.Add(code);
                                    }
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // With an LA for the main SPLG the order is 41, 42, 40, 43, 31, 50,
                            // and an episode finding (43) is reported as lactrl 40.
                            foreach (int state in new int[] { 41, 42, 40, 43, 31, 50 })
                            {
                                if (lcstates.ContainsKey(state))
                                {
                                    foreach (string code in lcstates[state])
                                    {
                                        result.lactrlcodes.Add(code);
                                    }
                                    if (state == 43)
                                    {
                                        result.lactrl = 40;
                                    }
                                    else
                                    {
                                        result.lactrl = state;
                                    }
                                    return;
                                }
                            }
                        }
                    }

                    // When nothing was chosen, lactrl stays 0.
                    if (result.lactrl == 0 && lcstates.Count == 0)
                    {
                        lcstates[0] = new SortedSet<string>();
                    } 
                }
            }
        }

        /// <summary>
        /// True only when the hospital holds a BPE LA but no BPM LA; both lookups go straight to
        /// las, undated and without the "BPN" fallback.
        /// </summary>
        private bool IsBPE(Falldaten fall)
        {
            return las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, "BPE")
                && !las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, "BPM");
        }

        /// <summary>
        /// Builds the rule/group/code tree for one case from its diagnoses, its treatments and the
        /// AD codes its values fall into. Only the filtered codes are kept, and rules are keyed as
        /// "&lt;SPLG&gt;_&lt;rule&gt;".
        /// </summary>
        private Dictionary<string, GRule> CollectCodesGroupsRules(Falldaten fall, Result result, CodeFilter filter)
        {
            Dictionary<string, GRule> rules = new Dictionary<string, GRule>();
            bool first = true;

            // Warning 31 is recorded for a case with no diagnoses. It can be recorded again by
            // ProcessCode when the first diagnosis code is empty.
            if (fall.diagnosen == null || fall.diagnosen.Count == 0)
            {
                result.errorcode.Add(new ErrorCode("w", 31));
            }
            foreach (FalldatenDiagnose diagnose in fall.diagnosen)
            {
                CodeData data = new CodeData();
                data.laterality = diagnose.seitigkeit;
                data.first = first;
                data.ambExt = false;

                ProcessCode(result, CatalogType.ICD, diagnose.code, data, rules, filter, fall);

                // Only the first diagnosis has its zusatz code processed, and as a non-main code.
                // The flag is changed only after the main code has been copied into its GCode.
                if (first && diagnose.zusatz != "")
                {
                    data.first = false;
                    ProcessCode(result, CatalogType.ICD, diagnose.zusatz, data, rules, filter, fall);
                }

                first = false;
            }

            first = true;
            foreach (FalldatenBehandlung behandlung in fall.behandlungen)
            {
                CodeData data = new CodeData();
                data.laterality = behandlung.seitigkeit;
                data.first = first;
                // Only ambExt "3" counts; ProcessCode keeps a code's flag true only while every
                // occurrence of it carries that flag.
                data.ambExt = behandlung.ambExt != null && behandlung.ambExt == "3";

                // At most the first two operators of each treatment are passed on; ProcessCode
                // adds them to every GCode this treatment's code lands in.
                if (behandlung.operateure != null)
                {
                    if (behandlung.operateure.Count > 0)
                    {
                        FalldatenOperateur operateur = behandlung.operateure[0];
                        data.op1 = operateur.gln;
                        data.funktion1 = operateur.funktion;
                        data.zulassung1 = operateur.zulassung;
                    }

                    if (behandlung.operateure.Count > 1)
                    {
                        FalldatenOperateur operateur = behandlung.operateure[1];
                        data.op2 = operateur.gln;
                        data.funktion2 = operateur.funktion;
                        data.zulassung2 = operateur.zulassung;
                    }
                }

                ProcessCode(result, CatalogType.CHOP, behandlung.code, data, rules, filter, fall);

                // nothing to do with zusatz for CHOP
                first = false;
            }

            // All matching AD codes share one CodeData with empty laterality, no main flag and no
            // ambExt.
            CodeData cdata = new CodeData();
            cdata.laterality = "";
            cdata.first = false;
            cdata.ambExt = false;
            foreach (string matching in MatchingADCodes(fall, result))
            {
                ProcessCode(result, CatalogType.AD, matching, cdata, rules, filter, fall);
            }

            return rules;
        }

        /// <summary>
        /// Picks the AD names whose value falls in the half-open range [min_value, max_value) of
        /// the single Code that adcodes keeps for that name. Names that start with none of the six
        /// prefixes are never matched.
        /// </summary>
        private SortedSet<string> MatchingADCodes(Falldaten fall, Result result)
        {
            SortedSet<string> codes = new SortedSet<string>();

            foreach (string code in adcodes.Keys)
            {
                if (code.StartsWith("Alter"))
                {
                    int value = ParseAgeY(fall, result);
                    Code c = adcodes[code];
                    if (c.min_value <= value && value < c.max_value)
                    {
                        codes.Add(code);
                    }
                }
                else if (code.StartsWith("Tage"))
                {
                    int value = ParseAgeD(fall, result);
                    Code c = adcodes[code];
                    if (c.min_value <= value && value < c.max_value)
                    {
                        codes.Add(code);
                    }
                }
                else if (code.StartsWith("SSW"))
                {
                    int value = ParseSSW(fall, result);
                    Code c = adcodes[code];
                    if (c.min_value <= value && value < c.max_value)
                    {
                        codes.Add(code);
                    }
                }
                else if (code.StartsWith("GGW"))
                {
                    int value = ParseGGW(fall, result);
                    Code c = adcodes[code];
                    if (c.min_value <= value && value < c.max_value)
                    {
                        codes.Add(code);
                    }
                }
                else if (code.StartsWith("DMB"))
                {
                    int value = ParseDMB(fall, result);
                    Code c = adcodes[code];
                    if (c.min_value <= value && value < c.max_value)
                    {
                        codes.Add(code);
                    }
                }
                else if (code.StartsWith("Freiwilligkeit"))
                {
                    int value = ParseFreiwilligkeit(fall, result);
                    Code c = adcodes[code];
                    if (c.min_value <= value && value < c.max_value)
                    {
                        codes.Add(code);
                    }
                }
            }

            return codes;
        }

        /// <summary>
        /// A rule is kept only when it survives every check: the ICD-only and CHOP requirements,
        /// the group count, the age range, the main diagnosis, must-groups, stop groups and
        /// laterality. The result is keyed by group_rule.
        /// </summary>
        private SortedDictionary<string, GRule> GetTriggeredRules(Dictionary<string, GRule> rules, int agey, int aged)
        {
            SortedDictionary<string, GRule> triggeredRules = new SortedDictionary<string, GRule>();

            foreach (GRule rule in rules.Values)
            {
                bool rejected = false;

                // rule: only icd codes
                SPLG splg = rule.rule.splg;
                // The test covers every rule collected for the case, not just this one. A single
                // code other than ICD or AD rejects the rule, unless it is a CHOP code whose own
                // rule belongs to NLG.
                if (splg.icd_only || rule.rule.icd_only)
                {
                    bool onlyICD = true;
                    foreach (GRule r in rules.Values)
                    {
                        foreach (GGroup g in r.groups.Values)
                        {
                            foreach (GCode cod in g.codes.Values)
                            {
                                if (cod.code.catalogType != CatalogType.ICD &&
                                    cod.code.catalogType != CatalogType.AD &&
                                    !(cod.code.catalogType == CatalogType.CHOP && cod.code.group.rule.splg.name == "NLG"))
                                {
                                    onlyICD = false;
                                }
                            }
                        }
                    }
                    if (!onlyICD)
                    {
                        rejected = true;
                    }
                }

                // rule: requires at least one chop code
                if (rule.rule.needs_chop)
                {
                    // Also searches the whole collection: any CHOP code in any collected rule is
                    // enough.
                    bool hasChop = false;
                    foreach (GRule r in rules.Values)
                    {
                        foreach (GGroup g in r.groups.Values)
                        {
                            foreach (GCode cod in g.codes.Values)
                            {
                                if (cod.code.catalogType == CatalogType.CHOP)
                                {
                                    hasChop = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!hasChop)
                    {
                        rejected = true;
                    }
                }

                if (rejected)
                {
                    continue;
                }

                // rule: min. number of groups
                if (GetGroupCount(rule) < rule.rule.minGroupsRequired)
                {
                    rejected = true;
                }
                if (rejected)
                {
                    continue;
                }

                // rule: min/max age
                if (splg.min_alter != -1 || splg.max_alter != -1)
                {
                    // -1 means no bound and becomes 0 or 200. For example, min_alter -1 with
                    // max_alter 15 accepts ages 0 to 15 years, both included, and rejects 16.
                    int minAge = splg.min_alter == -1 ? 0 : splg.min_alter;
                    int maxAge = splg.max_alter == -1 ? 200 : splg.max_alter;

                    if (minAge == 0 && maxAge == 0)
                    { // special case for age 0 - 28 days
                        if (!(agey == 0 && (0 <= aged && aged <= 28)))
                        {
                            rejected = true;
                        }
                    }
                    else
                    {
                        if (!(minAge <= agey && agey <= maxAge))
                        {
                            rejected = true;
                        }
                    }
                }
                if (rejected)
                {
                    continue;
                }

                // rule: requires hauptdiagnose
                if (rule.rule.hd)
                {
                    // Needs an ICD code flagged as the main diagnosis inside a group marked
                    // hdGroup of this rule; a main diagnosis in any other group does not count.
                    bool hd = false;

                    foreach (GGroup g in rule.groups.Values)
                    {
                        if (!g.group.hdGroup) continue;
                        foreach (GCode code in g.codes.Values)
                        {
                            if (code.code.catalogType == CatalogType.ICD && code.first)
                            {
                                hd = true;
                                break;
                            }
                        }
                        if (hd)
                        {
                            break;
                        }
                    }
                    if (!hd)
                    {
                        rejected = true;
                    }
                }
                if (rejected)
                {
                    continue;
                }

                // rule: requires must-group, a group that needs to trigger
                foreach (Group z in rule.rule.groups.Values)
                {
                    // Each group that the definition marks mustGroup has to be among the groups
                    // collected for this rule, matched by group name and rule name.
                    if (!z.mustGroup) continue;

                    bool found = false;
                    foreach (GGroup g in rule.groups.Values)
                    {
                        if (g.group.name == z.name && g.group.rule.name == z.rule.name)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        rejected = true;
                        break;
                    }
                }
                if (rejected)
                {
                    continue;
                }

                // Counts the groups that really contribute. Groups with fewer codes than
                // minCodesRequired are passed over without any stop check. A stop group that is
                // filled rejects the rule, and so does a stopIfHD group holding the main ICD
                // diagnosis. A needsBilateral group counts only when its laterality consolidates
                // to "0".
                int foundgroups = 0;

                foreach (GGroup group in rule.groups.Values)
                {
                    bool foundgroup = false;
                    if (group.codes.Count < group.group.minCodesRequired)
                    {
                        foundgroup = true;
                    }

                    if (foundgroup) continue;

                    if (group.group.mustGroup && group.codes.Count == 0)
                    {
                        rejected = true;
                        break;
                    }

                    if (group.group.stop && group.codes.Count >= group.group.minCodesRequired)
                    {
                        rejected = true;
                        break;
                    }

                    if (group.group.stopIfHD)
                    {
                        bool hd = false;
                        foreach (GCode gcode in group.codes.Values)
                        {
                            if (gcode.code.catalogType == CatalogType.ICD && gcode.first)
                            {
                                hd = true;
                                break;
                            }
                        }
                        if (hd)
                        {
                            rejected = true;
                            break;
                        }
                    }

                    if (group.group.needsBilateral)
                    {
                        string latStatus = "";
                        foreach (GCode gcode in group.codes.Values)
                        {
                            latStatus = ConsolidateLaterality(gcode.laterality, latStatus);
                        }
                        if (latStatus != "0")
                        {
                            foundgroup = true;
                        }
                    }

                    if (foundgroup) continue;

                    foundgroups++;
                }

                // The total has to reach minGroupsRequired again, because this count can be
                // smaller than the one from GetGroupCount.
                if (foundgroups < rule.rule.minGroupsRequired)
                {
                    rejected = true;
                }
                if (rejected)
                {
                    continue;
                }

                // The key puts the SPLG name first, so callers iterate the triggered rules sorted
                // by SPLG name and then by rule name.
                triggeredRules[rule.rule.splg.name + "_" + rule.rule.name] = rule;
            } // foreach GRule

            return triggeredRules;
        }

        private int GetGroupCount(GRule rule)
        {
            int count = 0;

            foreach (GGroup group in rule.groups.Values)
            {
                if (group.group.stop) continue;

                if (group.group.stopIfHD)
                {
                    bool hd = false;
                    foreach (GCode code in group.codes.Values)
                    {
                        if (code.first)
                        {
                            hd = true;
                            break;
                        }
                    }
                    if (hd) continue;
                }

                count++;
            }

            return count;
        }

        private List<string> GetLGs(SortedDictionary<string, GRule> triggeredRules)
        {
            // One triggered rule marked stop_splg removes its whole SPLG, including the other
            // triggered rules of that SPLG.
            HashSet<string> stop = new HashSet<string>();
            SortedDictionary<int, string> lgs = new SortedDictionary<int, string>();

            foreach (GRule rule in triggeredRules.Values)
            {
                if (rule.rule.stop_splg) stop.Add(rule.rule.splg.name);
            }

            foreach (GRule rule in triggeredRules.Values)
            {
                if (stop.Contains(rule.rule.splg.name)) continue;
                // Keyed by priority, so the list comes out in ascending priority. Two SPLGs with
                // the same priority share a key, and the one processed later replaces the earlier
                // one.
                lgs[rule.rule.splg.priority] = rule.rule.splg.name;
            }

            return lgs.Values.ToList();
        }

        /// <summary>
        /// Adds each Code object behind one case code to the tree, unless the filter skips it or
        /// the SPLG is outside its validity window for the discharge day. Rule, group and code
        /// entries are created on first use and merged on repeats. AD codes also get the case value
        /// they were matched on.
        /// </summary>
        private void ProcessCode(Result result, CatalogType catalog, string codename, CodeData data,
            Dictionary<string, GRule> rules, CodeFilter filter, Falldaten fall)
        {
            // An empty code adds nothing; it raises warning 31 only when it stands in the
            // main-diagnosis slot.
            if (codename == "")
            {
                if (data.first && catalog == CatalogType.ICD) // empty main diagnosis
                    result.errorcode.Add(new ErrorCode("w", 31));
                return;
            }

            string catalogcode = catalog.ToString() + "_" + codename;
            // Codes the definition does not know are ignored without any warning.
            if (!codes.ContainsKey(catalogcode))
            {
                return;
            }

            foreach (Code code in codes[catalogcode])
            {
                // The nnb warning is added before the filter, so it appears even in runs whose
                // filter drops the code, and once per matching Code object.
                if (code.nnb)
                {
                    result.errorcode.Add(new ErrorCode("w", 10));
                }

                if (filter.skip(code)) continue;

                SPLG? splg = code?.group?.rule?.splg;
                // if code's splg is under validation
                if (splg?.validFrom != "0101" || splg?.validTo != "1231")
                {
                    string austritt = fall.austritt;
                    if (austritt == "") austritt = def?.GetYear() + "1231";
                    if (austritt.Length > 8) austritt = austritt.Substring(0, 8);
                    string from = (def?.GetYear() + splg?.validFrom);
                    string to = (def?.GetYear() + splg?.validTo);
                    if (austritt.CompareTo(from) < 0) continue;
                    if (to.CompareTo(austritt) < 0) continue;
                }

                string ruleKey = code?.group?.rule?.splg?.name + "_" + code?.group?.rule?.name;
                if (!rules.ContainsKey(ruleKey))
                {
                    GRule gr = new GRule();
                    gr.rule = code?.group?.rule;
                    rules[ruleKey] = gr;
                }
                GRule rule = rules[ruleKey];

                string groupKey = code?.group?.rule?.splg?.name + "_" + code?.group?.rule?.name + "_" + code?.group?.name;
                if (!rule.groups.ContainsKey(groupKey))
                {
                    GGroup g = new GGroup();
                    g.group = code?.group;
                    rule.groups[groupKey] = g;
                }
                GGroup group = rule.groups[groupKey];

                // One GCode per catalog code within a group. A repeat merges laterality through
                // ConsolidateLaterality, and ambExt stays true only if every occurrence had it.
                if (!group.codes.ContainsKey(catalogcode))
                {
                    GCode gcode = new GCode();
                    gcode.code = code;
                    gcode.first = data.first;
                    gcode.laterality = data.laterality;
                    gcode.ambExt = data.ambExt;
                    group.codes[catalogcode] = gcode;
                }
                else
                {
                    GCode gcode = group.codes[catalogcode];
                    gcode.laterality = ConsolidateLaterality(gcode.laterality, data.laterality);
                    gcode.ambExt = gcode.ambExt && data.ambExt;
                }

                GCode tmpCode = group.codes[catalogcode];
                // AD codes store the case value they were matched on; if reading it throws, the
                // code and any group or rule left empty are removed from the tree.
                if (tmpCode?.code?.catalogType == CatalogType.AD)
                {
                    try
                    {
                        if (tmpCode.code.name.StartsWith("Alter"))
                        {
                            tmpCode.value = ParseAgeY(fall, result);
                        }
                        else if (tmpCode.code.name.StartsWith("Tage"))
                        {
                            tmpCode.value = ParseAgeD(fall, result);
                        }
                        else if (tmpCode.code.name.StartsWith("SSW"))
                        {
                            tmpCode.value = ParseSSW(fall, result);
                        }
                        else if (tmpCode.code.name.StartsWith("GGW"))
                        {
                            tmpCode.value = ParseGGW(fall, result);
                        }
                        else if (tmpCode.code.name.StartsWith("DMB"))
                        {
                            tmpCode.value = ParseDMB(fall, result);
                        }
                        else if (tmpCode.code.name.StartsWith("Freiwilligkeit"))
                        {
                            tmpCode.value = ParseFreiwilligkeit(fall, result);
                        }
                    }
                    catch (Exception ex)
                    {
                        group.codes.Remove(catalogcode);
                        if (group.codes.Count == 0) rule.groups.Remove(groupKey);
                        if (rule.groups.Count == 0) rules.Remove(ruleKey);
                    }
                }

                // Missing funktion and zulassung default to "1", and all three values are trimmed.
                // Operators are appended each time the code is processed, so a code that repeats
                // collects operators from each treatment.
                if (data.op1 != null && data.op1 != "")
                {
                    String funktion1 = data.funktion1;
                    if (funktion1 == null) funktion1 = "1";
                    String zulassung1 = data.zulassung1;
                    if (zulassung1 == null) zulassung1 = "1";
                    if (tmpCode == null) continue;
                    tmpCode.operateure.Add(new Operateur(data.op1.Trim(), funktion1.Trim(), zulassung1.Trim()));
                }

                if (data.op2 != null && data.op2 != "")
                {
                    String funktion2 = data.funktion2;
                    if (funktion2 == null) funktion2 = "1";
                    String zulassung2 = data.zulassung2;
                    if (zulassung2 == null) zulassung2 = "1";
                    if (tmpCode == null) continue;
                    tmpCode.operateure.Add(new Operateur(data.op2.Trim(), funktion2.Trim(), zulassung2.Trim()));
                }
            }
        }

        /// <summary>
        /// Cuts to at most maxlength characters; ParseSSW uses it so "385" becomes "38".
        /// </summary>
        private String Limit(string s, int maxlength)
        {
            if (s.Length <= maxlength) return s;
            return s.Substring(0, maxlength);
        }

        /// <summary>
        /// Merges two laterality values: equal values stay, "0" wins, and "1" with "2" gives "0".
        /// In every other case the first argument is kept, so ("1", "") gives "1" but ("", "1")
        /// gives "". Callers rely on this order.
        /// </summary>
        private string ConsolidateLaterality(string a, string b)
        {
            if (a == b) return a;
            if (a == "0") return "0";
            if (b == "0") return "0";
            if (a == "1" && b == "2") return "0";
            if (a == "2" && b == "1") return "0";
            return a;
        }


        /// <summary>
        /// Warning 11 is added when the value is missing or outside 0 to 200. An out-of-range value
        /// is still returned, e.g. "250" gives 250, while a missing or unparsable one gives 50.
        /// </summary>
        private int ParseAgeY(Falldaten fall, Result result)
        {
            int? age = ParseIntValue(fall.agey);
            if (age == null || age < 0 || age > 200)
            {
                result.errorcode.Add(new ErrorCode("w", 11));
            }
            return age ?? 50; // default
        }

        /// <summary>
        /// Warning 12 applies only when agey is exactly "0" and the day count is missing or outside
        /// 0 to 365. Warning 21 flags days above 0 together with years above 0; it calls ParseAgeY
        /// again, which can add warning 11 a second time. Missing days give 0.
        /// </summary>
        private int ParseAgeD(Falldaten fall, Result result)
        {
            int? days = ParseIntValue(fall.aged);
            if (fall.agey == "0" && (days == null || days < 0 || days > 365)) result.errorcode.Add(new ErrorCode("w", 12));
            if (days > 0 && ParseAgeY(fall, result) > 0) result.errorcode.Add(new ErrorCode("w", 21));
            return days ?? 0;
        }

        private int ParseSSW(Falldaten fall, Result result)
        {
            // Only the first two characters are parsed. A missing value gives no warning because
            // comparisons with null are false, and it returns -1.
            int? ssw = ParseIntValue(Limit(fall.ssw, 2));
            if (ssw < 0 || ssw > 52) result.errorcode.Add(new ErrorCode("w", 13));
            return ssw ?? -1;
        }

        private int ParseGGW(Falldaten fall, Result result)
        {
            // Warning 14 flags values outside 250 to 20000; a missing value gives no warning and
            // returns -1.
            int? ggw = ParseIntValue(fall.ggw);
            if (ggw < 250 || ggw > 20000) result.errorcode.Add(new ErrorCode("w", 14));
            return ggw ?? -1;
        }

        private int ParseDMB(Falldaten fall, Result result)
        {
            // Warning 15 flags values outside 0 to 10000; a missing value gives no warning and
            // returns -1.
            int? dmb = ParseIntValue(fall.dmb);
            if (dmb < 0 || dmb > 10000) result.errorcode.Add(new ErrorCode("w", 15));
            return dmb ?? -1;
        }

        private int ParseFreiwilligkeit(Falldaten fall, Result result)
        {
            // No range check and no warning; a missing or unparsable value gives -1.
            int? v = ParseIntValue(fall.freiwilligkeit);
            return v ?? -1;
        }

        /// <summary>
        /// Null, empty and unparsable strings all return null, which the Parse methods above turn
        /// into their own defaults.
        /// </summary>
        private int? ParseIntValue(string value)
        {
            if (value == null) return null;
            if (value == "") return null;
            try
            {
                return Int32.Parse(value);
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        private string GetKanton(Falldaten fall)
        {
            // A non-empty override applies to every case grouped by this instance, whatever its
            // wohnkanton.
            if (kantonOverride != "") return kantonOverride;
            return fall.wohnkanton;
        }


        /// <summary>
        /// Used for the LG run: codes flagged lc are kept out of the main grouping but still reach
        /// the unfiltered run in CalculateLC.
        /// </summary>
        private class CodeFilterLC : CodeFilter
        {
            public bool skip(Code code)
            {
                return code.lc;
            }
        }
        /// <summary>
        /// Keeps only codes flagged mfzs, for the MFZS run.
        /// </summary>
        private class CodeFilterMFZS : CodeFilter
        {
            public bool skip(Code code)
            {
                return !code.mfzs;
            }
        }
        /// <summary>
        /// Keeps only codes flagged mfzo, for the MFZO run and its operator points.
        /// </summary>
        private class CodeFilterMFZO : CodeFilter
        {
            public bool skip(Code code)
            {
                return !code.mfzo;
            }
        }
        /// <summary>
        /// Keeps every code; CalculateLC uses it to see all SPLGs the case triggers.
        /// </summary>
        private class CodeFilterAll : CodeFilter
        {
            public bool skip(Code code)
            {
                return false;
            }
        }
        /// <summary>
        /// ProcessCode calls skip for each Code object behind a case code; returning true leaves
        /// that Code out of the tree.
        /// </summary>
        private interface CodeFilter
        {
            bool skip(Code code);
        }
    }
}
