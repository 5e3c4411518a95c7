/*
 * The handler type for UIF's HeartbeatCompleted event.
 */
namespace Telririx.Unit.Shell.WS_UIF
{
    public delegate void HeartbeatCompletedEventHandler(object sender, HeartbeatCompletedEventArgs e);
}
