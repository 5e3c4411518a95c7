/*
 * Plain holder for a cashless credit figure and its credit, pay and Vtp changes.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public class CashlessMeterState
  {
    public int Credit { get; set; }
    public int CreditChange { get; set; }
    public int PayChange { get; set; }
    public int VtpChange { get; set; }
  }
}
