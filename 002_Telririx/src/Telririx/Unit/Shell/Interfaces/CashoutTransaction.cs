/*
 * Records one cashout, identified by Guid. It holds the total requested and the total dispensed,
 * and it keeps separate dispensed totals for coins, notes, tickets and e-money.
 */
using System;

namespace Telririx.Unit.Shell.Interfaces
{
  public class CashoutTransaction
  {
    #region Properties

    public Guid Guid
    {
      get;
      set;
    }

    public int TotalValueRequested
    {
      get;
      set;
    }

    public int TotalValueDispensed
    {
      get;
      set;
    }

    public int TotalValueOfCoinsDispensed
    {
      get;
      set;
    }

    public int TotalValueOfNotesDispensed
    {
      get;
      set;
    }

    public int TotalValueOfTicketsDispensed
    {
      get;
      set;
    }

    public int TotalValueOfEMoneyDispensed
    {
      get;
      set;
    }

    #endregion
  }
}
