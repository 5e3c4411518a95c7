/*
 * Quixant board contract for registering input and output mappings.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public interface IQuixant
  {
    void AddInputMapping(InputMapping inputMapping);

    void AddOutputMapping(OutputMapping outputMapping);
  }
}
