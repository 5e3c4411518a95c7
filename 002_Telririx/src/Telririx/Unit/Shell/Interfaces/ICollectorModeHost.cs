namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// What the collector mode's host hands the collector mode: the shell and, straight from it,
    /// the cabinet, its inputs, the media player and the meters.
    /// </summary>
    public interface ICollectorModeHost
    {
        IShell Shell { get; }

        ICabinet GetCabinet();

        IIO GetIO();

        IMediaPlayer GetMediaPlayer();

        IBlackbox GetBlackbox();
    }
}
