using System;
using System.ComponentModel;

namespace Telririx.Unit.Shell.WS_UIF
{
    /// <summary>
    /// The end of an asynchronous JobUpdate; the unit does not read the server's answer.
    /// </summary>
    public class JobUpdateCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal JobUpdateCompletedEventArgs(Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
        }
    }
}
