// Stand-in for the standard-interrupt callback type of the Quixant vendor .NET wrapper
// (InvokeLibQxt). Qxi200 registers one through qxt_std_interrupts for its intrusion sensors.
namespace InvokeLibQxt
{
    /// <summary>
    /// Called by the board when a standard interrupt source (an intrusion sensor) fires.
    /// </summary>
    public delegate void qxt_std_interrupts_interruptHandler_Delegate(intHandler data);
}
