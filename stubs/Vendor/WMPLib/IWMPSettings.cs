// Stand-in for the Windows Media Player COM interop (WMPLib): the player's settings.
namespace WMPLib
{
    public interface IWMPSettings
    {
        int volume { get; set; }
    }
}
