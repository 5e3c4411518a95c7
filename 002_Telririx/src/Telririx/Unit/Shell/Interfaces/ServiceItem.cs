namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// A helper program that the shell keeps running for a device.
    /// </summary>
    public class ServiceItem
    {
        public string Id { get; set; }

        public string RootName { get; set; }

        public string FileName { get; set; }

        public string Arguments { get; set; }
    }
}
