/*
 * Abstract, stateless base class from which the wait-time setting classes derive.
 */
namespace caltatra.UwpDevTools.Communication.InterfaceControl.CommandInfo
{
    public abstract class BaseWait
    {
        protected BaseWait() { }

    }
}
