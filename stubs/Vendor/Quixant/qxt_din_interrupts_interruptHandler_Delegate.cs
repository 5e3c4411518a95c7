// Stand-in for the digital-input-interrupt callback type of the Quixant vendor .NET wrapper
// (InvokeLibQxt). Qxi200 registers one through qxt_din_interrupts for its inputs.
namespace InvokeLibQxt
{
    /// <summary>
    /// Called by the board when a digital input changes.
    /// </summary>
    public delegate void qxt_din_interrupts_interruptHandler_Delegate(intHandler data);
}
