/*
 * Bundles three flags for error handling, and the shorter constructors chain to the full one with
 * default values.
 */
namespace caltatra.UwpDevTools.Communication.InterfaceControl.CommandInfo
{
  public class ErrorHandling
  {
    public bool CancelOnRepeatedErrors;
    public bool NextOnSuccess;
    public bool NextOnFail;
    public ErrorHandling(bool _cancelOnError, bool _nextOK, bool _nextFail)
    {
      CancelOnRepeatedErrors = _cancelOnError; NextOnSuccess = _nextOK; NextOnFail = _nextFail;
    }
    public ErrorHandling(bool _nextOK, bool _nextFail)
      : this(true, _nextOK, _nextFail)
    { }
    public ErrorHandling(bool _cancelOnError)
      : this(_cancelOnError, true, false)
    { }
    /// <summary>
    /// Defaults are to cancel on repeated errors, go next on success and not go next on failure.
    /// </summary>
    public ErrorHandling()
      : this(true, true, false)
    { }
  }
}
