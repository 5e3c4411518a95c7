/*
 * Describes one cabinet switch: its id, name, the input number it is wired to, and the input
 * number it is mapped to.
 */
namespace Telririx.Unit.Shell.Interfaces
{
    public class CabinetSwitch
    {
        public string SwitchId;
        public short InputNo;
        public string Name;
        public short MappedInputNo;
        public CabinetSwitch(string id, short inputNo, string name)
        {
            this.SwitchId = id;
            this.InputNo = inputNo;
            this.Name = name;
            // The mapped input starts equal to the wired input.
            this.MappedInputNo = inputNo;
        }
    }
}
