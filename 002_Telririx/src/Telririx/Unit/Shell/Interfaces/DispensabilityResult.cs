/*
 * Reports whether an amount can be dispensed, with explanatory text and the value that can be
 * dispensed.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public class DispensabilityResult
  {
    public bool IsDispensable
    {
      get; set;
    }
    public string ResultText
    {
      get; set;
    }
    public int DispensableValue
    {
      get; set;
    }
  }
}
