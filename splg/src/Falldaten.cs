/*
 * Holds one case's data in public fields. Most of them are strings that default to empty, and the
 * case's diagnoses, treatments and movements are held as lists of their own entry types.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace splg
{
  public class Falldaten
  {
    // Basisdaten
    public string? burnr = "";
    public string plz = "";
    public string standort = "";
    public string wohnkanton = "";

    public string standortkanton = "";
    public string statistikfall = "";
    public string behandlungsart = "";
    public string tarifsystem = "";
    public string fallid = "";
    /// <summary>
    /// The ages are kept as text like the other scalar fields, so any parsing is left to the code
    /// that reads them.
    /// </summary>
    public string agey = "";
    public string aged = "";

    public string ssw = "";
    public string ggw = "";
    public string dmb = "";
    public string freiwilligkeit = "";
    public string austritt = "";

    /// <summary>
    /// The three lists start empty rather than null, so entries can be added without a null check.
    /// </summary>
    public List<FalldatenDiagnose> diagnosen = new List<FalldatenDiagnose>();
    public List<FalldatenBehandlung> behandlungen = new List<FalldatenBehandlung>();
    public List<FalldatenPatientenbewegung> bewegungen = new List<FalldatenPatientenbewegung>();

    public string ave = "";
    public string weg = "";
    public string sn = "";
    public string skz = "";
    public string ea = "";
    public string ad = "";
    public string ana = "";
    public string ed = "";
    public string mk = "";
    public string ei = "";
    public string gew = "";
    public string hktr = "";
    public string drg = "";
    public string pcg = "";
    public string rcg = "";
    public string mdc = "";
    public string cw = "";
    public string pccl = "";
    public string ecwt = "";
    public string zusatz = "";
    public string erhebungsjahr = "";
  }
}
