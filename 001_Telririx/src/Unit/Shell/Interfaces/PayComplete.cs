namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// args carries the result of a payout started by PayStart.
    /// </summary>
    public delegate void PayCompletedHandler(object sender, PayCompletedEventArgs args);

    /// <summary>
    /// Payout status: 0 is still paying, 1 is finished, and negative values are faults or states
    /// that are not ready.
    /// </summary>
    public enum PayStatus
    {
        PAY_ONGOING = 0,
        PAY_FINISHED = 1,
        PAY_EMPTY = -1,
        PAY_JAMMED = -2,
        /// <summary>
        /// Each negative code is a separate outcome; do not renumber them.
        /// </summary>
        PAY_US = -3,
        PAY_FRAUD = -4,
        PAY_FAILED_BLOCKED = -5,
        PAY_NO_HOPPER = -6,
        PAY_INHIBITED = -7,
        PAY_SECURITY_FAIL = -8,
        PAY_HOPPER_RESET = -9,
        PAY_NOT_EXACT = -10,
        PAY_GHOST = -11,
        INITIALISING = -12,
        MISSING = -13,
        /// <summary>
        /// A payout is under way and has no outcome yet. The four names are one code: the Paylink
        /// coin dispenser waits while PAY_OK, the Paylink note recycler while PAY_IDLE, the GWH
        /// coin dispenser while PAY_PAYING and the GWH note recycler while PAY_NONE, each for the
        /// same board state, so the one status a board reports serves all four.
        /// </summary>
        PAY_OK = 2,
        PAY_PAYING = PAY_OK,
        PAY_IDLE = PAY_OK,
        PAY_NONE = PAY_OK
    }
}
