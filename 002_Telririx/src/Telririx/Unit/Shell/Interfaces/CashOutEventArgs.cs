namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Argument of the IO event of the same name; the device layer raises none.
    /// </summary>
    public class CashOutEventArgs
    {
    }
}
