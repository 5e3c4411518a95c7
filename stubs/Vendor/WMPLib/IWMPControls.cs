// Stand-in for the Windows Media Player COM interop (WMPLib): the player's controls.
namespace WMPLib
{
    public interface IWMPControls
    {
        void play();

        void stop();
    }
}
