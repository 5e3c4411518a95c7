/*
 * Declares shared delegate signatures for shell events and callbacks, plus an enum saying when an
 * action should be carried out.
 */
using System;
using System.Xml.Serialization;
using Telririx.Unit.Shell.Interfaces;

namespace Telririx.Unit.Shell
{
    public delegate void CreateEventHandler(object sender, EventArgs e);
    public delegate void EventMessageHandler(string message);
    public delegate void ExceptionHandler(object sender, Exception ex, string message);

    public delegate void HeartbeatReceivedEventHandler(object sender, EventArgs e);
    public delegate void NullDelegate();
    public delegate void ServiceItemStatusChangedHandler(ServiceItem serviceItem);
    /// <summary>
    /// Unlike the other delegates this one returns a string, so with several handlers attached the
    /// caller only receives the last handler's result.
    /// </summary>
    public delegate string HttpStatsRequestHandler(object sender, string data);

    /// <summary>
    /// None is listed first, so it is the zero default.
    /// </summary>
    public enum WhenToAction
    {
        None,
        Immediately,
        Idle,
        SpecificTime
    }
}
