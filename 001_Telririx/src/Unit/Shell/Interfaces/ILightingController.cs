/*
 * Lighting contract for starting, stopping, and switching between play and attract.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public interface ILightingController
  {
    bool Running { get; }

    void Start();

    void Stop();

    void SetInPlay();

    void SetInAttract();
  }
}
