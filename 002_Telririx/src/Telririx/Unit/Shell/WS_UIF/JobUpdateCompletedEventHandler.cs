/*
 * The handler type for UIF's JobUpdateCompleted event.
 */
namespace Telririx.Unit.Shell.WS_UIF
{
    public delegate void JobUpdateCompletedEventHandler(object sender, JobUpdateCompletedEventArgs e);
}
