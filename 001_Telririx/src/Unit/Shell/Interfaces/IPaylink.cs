/*
 * Paylink board contract for firmware update from a root and file, and input and output mappings.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public interface IPaylink
  {
    int FirmwareUpdate(string rootName, string fileName);

    void AddInputMapping(InputMapping inputMapping);

    void AddOutputMapping(OutputMapping outputMapping);
  }
}
