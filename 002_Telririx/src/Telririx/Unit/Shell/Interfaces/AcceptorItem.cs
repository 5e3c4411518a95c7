/*
 * Describes one coin or note the acceptor can take: its value, the credit it gives, the cashbox
 * and dispenser paths it routes to, the item stores behind those paths, and whether it is
 * disabled. Change is computed from value and credit on each read.
 */
using System;

namespace Telririx.Unit.Shell.Interfaces
{
  public class AcceptorItem
  {
    public AcceptorItemType Type { get; set; }

    public int Id { get; set; }

    public int Value { get; set; }

    public int Credit { get; set; }

    public int CashboxPath { get; set; }

    public int DispenserPath { get; set; }

    public bool Disabled { get; set; }

    public IItemStore CashboxItemStore { get; set; }

    public IItemStore DispenserItemStore { get; set; }

    /// <summary>
    /// The constructor does not set this, so it starts false.
    /// </summary>
    public bool Refloated { get; set; }

    public AcceptorItem(AcceptorItemType type, int id, int value, int credit, int cashboxPath, int dispenserPath, bool disabled, IItemStore cashboxItemStore, IItemStore dispenserItemStore)
    {
      this.Id = id;
      this.Type = type;
      this.Value = value;
      this.Credit = credit;
      this.CashboxPath = cashboxPath;
      this.DispenserPath = dispenserPath;
      this.Disabled = disabled;
      this.CashboxItemStore = cashboxItemStore;
      this.DispenserItemStore = dispenserItemStore;
    }

    public int Change
    {
      get
      {
        // Example: Value 100 and Credit 80 give Change 20, while Credit 120 gives 0; the result is
        // never negative.
        if (this.Value > this.Credit)
          return this.Value - this.Credit;
        else
          return 0;
      }
    }
  }
}
