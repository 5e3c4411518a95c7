/*
 * Describes one currency item: its id, code, name, value, currency code, and its form as text,
 * such as Coin or Note.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public class ItemType
  {
    public int Id { get; set; }
    public ItemCode ItemCode { get; set; }
    public string Name { get; set; }
    public int Value { get; set; }
    public string CurrencyCode { get; set; }
    public string Form { get; set; }
  }
}
