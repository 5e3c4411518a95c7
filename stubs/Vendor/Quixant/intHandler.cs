// Stand-in for the interrupt data structure of the Quixant vendor .NET wrapper (InvokeLibQxt).
// The board hands it to the interrupt handlers; Qxi200 takes the input dword from actual1.
namespace InvokeLibQxt
{
    /// <summary>
    /// Data passed to an interrupt handler: value is what raised the interrupt, actual1 the
    /// current input dword.
    /// </summary>
    public struct intHandler
    {
        public int value;
        public int actual1;
    }
}
