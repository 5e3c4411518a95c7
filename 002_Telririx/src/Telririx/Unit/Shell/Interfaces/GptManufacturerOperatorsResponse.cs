/*
 * Shapes the operators response: a status code and message plus a Payload list of operator names
 * and tokens.
 */
using System.Collections.Generic;

namespace Telririx.Unit.Shell.Interfaces
{
  public class GptManufacturerOperatorsResponse
  {
    public int StatusCode { get; set; }
    public string StatusMessage { get; set; }
    public List<GptManufacturerOperatorsPayloadItem> Payload;

  }

  public class GptManufacturerOperatorsPayloadItem
  {
    public string OperatorName  { get; set; }
    public string OperatorToken  { get; set; }
  }
}
