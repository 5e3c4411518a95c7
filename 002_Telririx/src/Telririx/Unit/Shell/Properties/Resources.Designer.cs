namespace Telririx.Unit.Shell.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        internal Resources() {
        }
        
        /// <summary>
        ///   The shell's icon, TelririxIcon.ico beside this file (a blank placeholder), embedded in
        ///   the shell.
        /// </summary>
        internal static global::System.Drawing.Icon TelririxIcon {
            get {
                using (global::System.IO.Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("Telririx.Unit.Shell.Properties.TelririxIcon.ico")) {
                    return new global::System.Drawing.Icon(stream);
                }
            }
        }
    }
}
