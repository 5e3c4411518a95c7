/*
 * Holds the endpoint and credentials for the manufacturer API, including the user pool id and
 * client id.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public class GptManufacturerApiConnectionProperties
  {
    public string Endpoint { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string UserPoolId { get; set; }
    public string ClientId { get; set; }
  }
}
