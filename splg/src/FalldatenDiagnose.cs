/*
 * One diagnosis entry of a case; rang defaults to 0.
 */
namespace splg
{
  public class FalldatenDiagnose
  {
    public int rang = 0;
    public string code = "";
    public string seitigkeit = "";
    public string zusatz = "";
  }
}
