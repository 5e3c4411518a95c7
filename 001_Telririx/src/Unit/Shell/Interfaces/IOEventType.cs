/*
 * Short-backed IO event kinds: coins or notes in and out, and input changes.
 */
namespace Telririx.Unit.Shell.Interfaces
{
    public enum IOEventType : short
    {
        CoinIn,
        CoinOut,
        NoteIn,
        NoteOut,
        Input
    }
}
