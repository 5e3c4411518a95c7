namespace Telririx.Unit.Shell.Interfaces
{
    /// <summary>
    /// Hosts one module at a time; modules reach the shell and ask for the next view through it.
    /// </summary>
    public interface IController
    {
        IShell Shell { get; }

        /// <summary>
        /// target is handed to the new view's Start.
        /// </summary>
        void ChangeView(string view, object target = null);
    }
}
