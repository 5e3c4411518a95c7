namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Marks the note acceptors behind the Efco board.
    /// </summary>
    public interface IEfcoNoteAcceptor
    {
    }
}
