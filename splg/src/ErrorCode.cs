/*
 * Holds a status code made of a type letter and an integer priority. A priority of 0 counts as OK
 * whatever the type, and only "w" or "e" types count as warnings or errors.
 */
using System;

namespace splg
{
  public class ErrorCode : IComparable<ErrorCode>
  {
    private string type;
    private int prio;

    public ErrorCode(string type, int prio)
    {
      this.type = type;
      this.prio = prio;
    }

    public string GetCode()
    {
      // The code joins type and priority, e.g. "e" with 2 gives "e2".
      return type + prio.ToString();
    }

    public bool IsOK()
    {
      return prio == 0;
    }

    public bool IsWarning()
    {
      return type == "w";
    }

    public bool IsError()
    {
      return type == "e";
    }

    public override string ToString()
    {
      return GetCode();
    }

    /// <summary>
    /// Sorts by descending priority: for this.prio 3 and other.prio 1, 1.CompareTo(3) gives -1, so
    /// this comes first. A null other compares as equal.
    /// </summary>
    public int CompareTo(ErrorCode? other)
    {
      if (other != null)
      {
        return other.prio.CompareTo(this.prio);
      }
      else
      {
        return 0;
      }
    }
  }
}
