namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Marks the coin acceptor behind the Efco board.
    /// </summary>
    public interface IEfcoCoinAcceptor
    {
    }
}
