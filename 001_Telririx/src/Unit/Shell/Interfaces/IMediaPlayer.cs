/*
 * Media player contract for getting and setting volume and playing test audio, optionally looped.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public interface IMediaPlayer
  {
    /// <returns>The volume.</returns>
    int GetVolume();

    void SetVolume(int volume);

    void PlayTestAudio(bool loop);

    void StopAudio();
  }
}
