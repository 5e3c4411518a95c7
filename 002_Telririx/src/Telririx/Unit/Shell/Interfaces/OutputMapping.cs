namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Maps a named board output to the cabinet output number the shell uses for it.
    /// </summary>
    public class OutputMapping
    {
        public string Name { get; private set; }

        public int OutputNumber { get; private set; }

        public int MappedOutputNumber { get; private set; }

        public OutputMapping(string name, int outputNumber, int mappedOutputNumber)
        {
            this.Name = name;
            this.OutputNumber = outputNumber;
            this.MappedOutputNumber = mappedOutputNumber;
        }
    }
}
