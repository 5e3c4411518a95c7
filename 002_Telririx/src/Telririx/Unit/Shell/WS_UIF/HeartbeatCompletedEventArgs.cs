using System;
using System.ComponentModel;
using System.Xml;

namespace Telririx.Unit.Shell.WS_UIF
{
    /// <summary>
    /// The end of an asynchronous Heartbeat: Error when it failed, else Result.
    /// </summary>
    public class HeartbeatCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly object[] results;

        internal HeartbeatCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>
        /// Throws the call's failure, if it failed.
        /// </summary>
        public XmlNode Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (XmlNode)results[0];
            }
        }
    }
}
