/*
 * One treatment entry of a case. Unlike Falldaten's lists, operateure stays null until it is set.
 */
using System.Collections.Generic;

namespace splg
{
  public class FalldatenBehandlung
  {
    public int rang = 0;
    public string code = "";
    public string seitigkeit = "";
    public string? ambExt = "";
    public string beginn = "";

    public List<FalldatenOperateur>? operateure = null;
  }
}
