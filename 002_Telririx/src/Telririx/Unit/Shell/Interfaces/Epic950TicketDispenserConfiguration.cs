/*
 * Pairs a port name and a setup string with the ticket dispenser they configure.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public class Epic950TicketDispenserConfiguration
  {
    public string PortName { get; set; }
    public string Setup { get; set; }
    public ITicketDispenser TicketDispenser { get; set; }
  }
}
