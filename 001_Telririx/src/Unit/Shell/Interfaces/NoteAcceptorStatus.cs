/*
 * Note acceptor status handler and its codes: one is OK, zero is initialising, and each negative
 * value marks a state in which the acceptor is not ready.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public delegate void NoteAcceptorStatusHandler(object sender, NoteAcceptorStatusChangedArgs args);

  public enum NoteAcceptorStatusSetting
  {
    OK           = 1,
    INITIALISING = 0,
    MISSING      = -1,
    DEAD         = -2,
    DISABLED     = -3,
    INHIBITED    = -4,
    FRAUD        = -5,
    BUSY         = -6,
    FAULT        = -7,
    UNKNOWN      = -8
  }
}
