/*
 * Handler signature passing the sender and a mode setting when a mode ends.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public delegate void ModeEndedHandler(object sender, ModeSetting mode);
}
