/*
 * A device that adds to and reads counters addressed by a byte index.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public interface IMeter : IDevice
  {
    void CounterAdd(byte index, int amount);

    int GetCounterValue(byte index);
  }
}
