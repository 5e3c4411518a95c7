/*
 * Shapes the JSON response that lists machine types: a status code and message, plus a payload
 * array read into a list of machine type entries.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telririx.Unit.Shell.Interfaces
{
  public class GptManufacturerGamesMachineTypesResponse
  {
    public int StatusCode { get; set; }
    public string StatusMessage { get; set; }
    /// <summary>
    /// Json.NET binds the JSON key payload to this public field; without the attribute it would
    /// look for the field's own name.
    /// </summary>
    [JsonProperty(PropertyName = "payload")]
    public List<GptManufacturerGamesMachineType> GptManufacturerGamesMachineTypes;
  }

  public class GptManufacturerGamesMachineType
  {
    public string MachineTypeToken { get; set; }
    public string AwpTypeDescription { get; set; }
    public string MachineCategory { get; set; }
    public string ClassName { get; set; }
    public string DefaultMachineImageUrl { get; set; }
    /// <summary>
    /// Decimal, so a minimum age need not be a whole number.
    /// </summary>
    public decimal DefaultMinAgeForPlay { get; set; }
    public bool OverrideMinAgeForPlay { get; set; }
  }
}
