/*
 * One entry of a treatment's operateure list; all fields default to empty text.
 */
namespace splg
{
  public class FalldatenOperateur
  {
    public string gln = "";
    public string funktion = "";
    public string zulassung = "";
  }
}
