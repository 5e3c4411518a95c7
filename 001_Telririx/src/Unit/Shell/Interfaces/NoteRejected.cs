/*
 * Handler signature for a rejected note, passing only the sender and no details.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public delegate void NoteRejectedHandler(object sender);
}
