/*
 * Three wait-time settings derived from BaseWait, holding a fixed value, a maximum, and a minimum
 * and maximum pair.
 */
namespace caltatra.UwpDevTools.Communication.InterfaceControl.CommandInfo
{
  public class FixedWaitTime : BaseWait
  {
    /// <summary>
    /// The initializer value is always replaced by the constructor argument, since no parameterless
    /// constructor exists.
    /// </summary>
    public int Value = 100;
    public FixedWaitTime(int _value)
    {
      Value = _value;
    }

  }
  public class MaxWaitTime : BaseWait
  {
    public int Value = 500;
    public MaxWaitTime(int _value)
    {
      Value = _value;
    }
  }

  public class MinMaxWaitTime : BaseWait
  {
    public int MinValue = 100;
    public int MaxValue = 500;
    public MinMaxWaitTime(int _minValue, int _maxValue)
    {
      MinValue = _minValue; MaxValue = _maxValue;
    }
  }
}
