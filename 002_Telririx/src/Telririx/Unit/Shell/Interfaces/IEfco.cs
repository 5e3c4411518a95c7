namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// The Efco interface board, which takes the cabinet's input and output mappings.
    /// </summary>
    public interface IEfco
    {
        void AddInputMapping(InputMapping inputMapping);

        void AddOutputMapping(OutputMapping outputMapping);
    }
}
