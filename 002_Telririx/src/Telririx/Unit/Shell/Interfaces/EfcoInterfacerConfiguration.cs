/*
 * Bundles an address with the acceptor and dispenser used for each of three kinds of money: coins,
 * notes and e-money.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public class EfcoInterfacerConfiguration
  {
    public string Address          { get; set; }
    public IAcceptor CoinAcceptor  { get; set; }
    public IDispenser CoinDispenser { get; set; }
    public IAcceptor NoteAcceptor  { get; set; }
    public IDispenser NoteDispenser { get; set; }
    public IAcceptor EMoneyAcceptor { get; set; }
    public IDispenser EMoneyDispenser { get; set; }
  }
}
