using System;

namespace Telririx.Unit.Shell.Interfaces
{
    public interface IAttractMode
    {
        /// <summary>
        /// Raised when attract mode ends, so listeners can react without polling Running.
        /// </summary>
        event EventHandler AttractModeStopped;
        bool Running { get; }
        void Start();
        void Stop();
    }
}
