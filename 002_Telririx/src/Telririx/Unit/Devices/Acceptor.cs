/*
 * Abstract Device subtype for acceptors; its protected constructor adds nothing.
 */
namespace Telririx.Unit.Devices
{
    public abstract class Acceptor : Device
    {
        protected Acceptor()
        {
        }
    }
}
