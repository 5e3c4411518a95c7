/*
 * Flags that describe the ticket printer's state, from readiness and paper level to jams and print
 * completion.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public class TicketDispenserStatus
  {
    public bool IsPrinterReady { get; set; }
    public bool IsHeadUp { get; set; }
    public bool IsChassisOpen { get; set; }
    public bool IsOutOfTicket { get; set; }
    public bool IsTicketLow { get; set; }
    public bool IsTicketInPrinter { get; set; }
    public bool IsTopOfForm { get; set; }
    public bool IsTicketLoaded { get; set; }
    public bool IsBarcodeCompleted { get; set; }
    public bool IsValidationCompleted { get; set; }
    public bool IsTicketInPath { get; set; }
    public bool IsPaperJammed { get; set; }

    /// <summary>
    /// MemberwiseClone copies every flag, and because all the fields are bools this gives a full
    /// snapshot that later changes to this instance do not affect.
    /// </summary>
    public TicketDispenserStatus ShallowCopy()
    {
      return (TicketDispenserStatus)this.MemberwiseClone();
    }
  }
}
