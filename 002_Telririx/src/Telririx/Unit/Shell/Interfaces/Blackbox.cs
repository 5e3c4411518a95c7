/*
 * Groups two enumerations under an abstract class with no members of its own: the term a meter
 * covers, and the codes of the meter counters.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public abstract class Blackbox
  {
    public enum Term
    {
      Long = 0x00,
      Short = 0x01,
      SinceReboot = 0x02
    }

    /// <summary>
    /// Backed by byte, so each counter code fits in one byte; codes run from 0x01 to 0x0E and none
    /// is zero.
    /// </summary>
    public enum MeterCounter : byte
    {
      Refill = 0x01,
      CashIn = 0x02,
      CashOut = 0x03,
      TokenIn = 0x04,
      TokenOut = 0x05,
      Change = 0x06,
      PrizeOut = 0x07,
      Vtp = 0x08,
      ElectronicPayment = 0x09,
      ElectronicCredit = 0x0A,
      RemotePayment = 0x0B,
      RemoteCredit = 0x0C,
      NoteIn = 0x0D,
      NoteOut = 0x0E
    }
  }
}
