using System;

namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// A ccTalk bus; its devices pass the bus handle to every ccTalk call.
    /// </summary>
    public interface ICctalkInterfacer : IInterfacer
    {
        IntPtr GetBus();
    }
}
