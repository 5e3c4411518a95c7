/*
 * Handler signature carrying the sender and a text description of a mode error.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public delegate void ModeErrorHandler(object sender, string description);
}
