/*
 * Request body that pairs a register message with connection properties, which are serialized
 * under the key connectionProperties.
 */
using Newtonsoft.Json;

namespace Telririx.Unit.Shell.Interfaces
{
  public class GptManufacturerRegisterRequest
  {
    [JsonProperty(PropertyName = "connectionProperties")]    
    public GptManufacturerApiConnectionProperties GptManufacturerApiConnectionProperties { get; set; }
    public string RegisterMessage { get; set; }
  }
}
