namespace Telririx.Unit.Shell.Interfaces
{
  using System;

  /// <summary>
  /// A machine mode driven by the shell; it reports its own end, error or exception through events
  /// rather than return values.
  /// </summary>
  public interface IMode : IDisposable
  {
    /// <summary>
    /// Carries the mode to switch to next.
    /// </summary>
    event ModeEndedHandler ModeEnded;

    /// <summary>
    /// Raised with a description when the mode fails without an exception.
    /// </summary>
    event ModeErrorHandler ModeError;

    /// <summary>
    /// Raised when an exception is caught inside the mode.
    /// </summary>
    event ModeExceptionHandler ModeException;

    /// <summary>
    /// Initialize with the specified shell.
    /// </summary>
    /// <param name='shell'>
    /// Shell.
    /// </param>
    void Initialize(IShell shell);

    /// <summary>
    /// Start this instance.
    /// </summary>
    void Start();

    /// <summary>
    /// Ends mode.
    /// </summary>
    void End(ModeSetting newMode);

    /// <summary>
    /// Gets the current shell.
    /// </summary>
    /// <value>The shell.</value>
    IShell Shell { get; }

    /// <summary>
    /// target is passed to the view as its context.
    /// </summary>
    void ChangeView(string view, object target);
  }
}
