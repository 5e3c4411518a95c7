namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Returned by IIO.GetNoteAcceptor; the device layer has none to return.
    /// </summary>
    public class NoteAcceptor
    {
    }
}
