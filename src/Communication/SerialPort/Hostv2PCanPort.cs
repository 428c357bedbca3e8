using Windows.Foundation;
using Windows.Devices.Enumeration;
using caltatra.UwpDevTools.HostControl;

namespace caltatra.UwpDevTools.Communication.SerialPort
{
  public class Hostv2PCanPort : UwpSerialPort
  {
    /// <summary>
    /// Also sets the DTR line through the host GPIO controller.
    /// </summary>
    public override bool DtrEnable
    {
      set
      {
        // The base port's DTR is set first, then the host GPIO line is set to the same value.
        base.DtrEnable = value;
        if (value)
          HostGpioController.Instance.Serial_SetDtrEnable(true);
        else
          HostGpioController.Instance.Serial_SetDtrEnable(false);
      }
      get
      {
        return base.DtrEnable;
      }
    }
    /// <summary>
    /// Turns on 12V needed for extension plugge included as workaround to make the interface externally accessible.
    /// </summary>
    public override void Open()
    {
      // The 12V supply is switched on before the base port opens.
      HostGpioController.Instance.Supply12v_SetEnable(true);
      base.Open();
    }
    /// <summary>
    /// Closes the port; the 12V supply stays on.
    /// </summary>
    public override void Close()
    {
      // Only the port closes; the 12V supply and GPIO DTR line are left as they are.
      base.Close();
    }

  }
}
