using Windows.Foundation;
using Windows.Devices.Enumeration;
using caltatra.UwpDevTools.HostControl;

namespace caltatra.UwpDevTools.Communication.SerialPort
{
  public class Hostv2SerialPort : UwpSerialPort
  {
    /// <summary>
    /// Also sets the DTR line through the host GPIO controller.
    /// </summary>
    public override bool DtrEnable
    {
      set
      {
        // Keeps the GPIO DTR line in step with the port's own DTR setting.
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
    /// Opens the port; the 12V supply is left unchanged.
    /// </summary>
    public override void Open()
    {
      // Unlike Hostv2PCanPort, this does not enable the 12V supply.
      base.Open();
    }
    /// <summary>
    /// Closes the port and resets the DTR line on the host GPIO controller.
    /// </summary>
    public override void Close()
    {
      base.Close();
      // Runs after the base close, so the GPIO DTR line is low once the port is closed.
      HostGpioController.Instance.Serial_SetDtrEnable(false);
    }

  }
}
