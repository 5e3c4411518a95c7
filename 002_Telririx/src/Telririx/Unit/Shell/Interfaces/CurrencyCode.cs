/*
 * Exposes the GBP currency code as a static, assignable string field.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public class CurrencyCode
  {
    public static string GBP = "GBP";
  }
}
