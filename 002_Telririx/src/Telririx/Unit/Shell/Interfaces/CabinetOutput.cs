/*
 * Names one cabinet output and the output number it is mapped to.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public class CabinetOutput
  {
    public string OutputId;
    public short OutputNo;
    public string Name;
    public short MappedOutputNo;
    public bool IsMapped;
    public CabinetOutput(string id, short outputNo, string name)
    {
      this.OutputId = id;
      this.OutputNo = outputNo;
      this.Name = name;
      // The mapping starts as the identity, and IsMapped is left false.
      this.MappedOutputNo = outputNo;
    }
  }
}
