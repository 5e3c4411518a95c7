/*
 * Configures the SSU feature. It holds an enabled flag, the directories the feature uses, the
 * asset, operator and machine type tokens, and the manufacturer API connection properties.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public class GptSsuConfiguration
  {
    public bool Enabled { get; set; }
    // NOTE: All paths/directories are relative to "VarsRoot"
    public string StaticDirectory { get; set; }
    public string DynamicDirectory { get; set; }
    public string TempDirectory { get; set; }
    public string VarsRoot { get; set; }
    public string AssetToken { get; set; }
    public string OperatorToken { get; set; }
    public string MachineTypeToken { get; set; }
    public GptManufacturerApiConnectionProperties GptManufacturerApiConnectionProperties { get; set; }
  }
}
