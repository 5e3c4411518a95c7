/*
 * Handler signature passing the sender and a mode setting on a mode change.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public delegate void ModeChangedHandler(object sender, ModeSetting mode);
}
