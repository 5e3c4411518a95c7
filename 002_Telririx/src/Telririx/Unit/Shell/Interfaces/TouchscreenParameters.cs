namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// The program that configures or calibrates the touchscreen.
    /// </summary>
    public class TouchscreenParameters
    {
        public string WorkingDirectory { get; set; }

        public string ExeName { get; set; }

        public string Arguments { get; set; }
    }
}
