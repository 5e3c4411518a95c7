namespace Telririx.Unit.IO
{
    /// <summary>
    /// The cabinet's meters (the electromechanical or LCD counters of a Paylink board), by index.
    /// </summary>
    public enum Counters
    {
        Handpanel,
        Coin,
        Hopper,
        NoteIn,
        NoteOut,
        CashlessIn,
        CashlessOut,
        Played
    }
}
