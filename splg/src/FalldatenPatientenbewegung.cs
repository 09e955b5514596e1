/*
 * One movement entry of a case; beginn, ende and burnr are nullable but start empty.
 */
namespace splg
{
  public class FalldatenPatientenbewegung
  {
    public string? beginn = "";
    public string? ende = "";
    public string art = "";
    public string? burnr = "";
  }
}
