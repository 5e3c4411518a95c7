/*
 * Handler signature for a mode failure carrying a description and the exception itself.
 */
using System;

namespace Telririx.Unit.Shell.Interfaces
{
    public delegate void ModeExceptionHandler(object sender, string description, Exception ex);
}
