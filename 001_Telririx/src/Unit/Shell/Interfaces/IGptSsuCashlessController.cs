/*
 * Adds configuration readback, registration from a given configuration, and reset to the cashless
 * controller contract.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public interface IGptSsuCashlessController : ICashlessController
  {
    GptSsuConfiguration GetGptSsuConfiguration();

    bool StartRegistration(GptSsuConfiguration configuration);

    void Reset();
  }
}
