/*
 * Serializable holder for a unit id, an initial system host key and a hash code.
 */
using System;

namespace Telririx.Unit.Shell.Interfaces
{
  [Serializable]
  public class BgbConfiguration
  {
    public string UnitId           { get; set; }
    public string InitialSystemHostKey   { get; set; }
    public int HashCode              { get; set; }
  }
}
