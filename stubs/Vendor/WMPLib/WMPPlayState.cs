// Stand-in for the Windows Media Player COM interop (WMPLib): the play states reported.
namespace WMPLib
{
    public enum WMPPlayState
    {
        wmppsUndefined = 0,
        wmppsStopped = 1,
        wmppsPlaying = 3
    }
}
