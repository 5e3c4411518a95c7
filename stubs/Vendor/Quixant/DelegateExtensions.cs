// Stand-in for the delegate Pin() extension of the PInvoker.Marshal helper library that ships with
// the Quixant vendor .NET wrapper. Qxi200 pins its interrupt handlers before handing them to the
// board.
using System;
using System.Collections.Generic;

namespace PInvoker.Marshal
{
    /// <summary>
    /// Keeps callbacks alive while the board holds them.
    /// </summary>
    public static class DelegateExtensions
    {
        private static readonly List<Delegate> pinned = new List<Delegate>();

        /// <summary>
        /// Keeps the delegate reachable for the life of the program, so it is never collected
        /// while the board may still call it.
        /// </summary>
        public static void Pin(this Delegate handler)
        {
            lock (pinned)
            {
                if (!pinned.Contains(handler))
                {
                    pinned.Add(handler);
                }
            }
        }
    }
}
