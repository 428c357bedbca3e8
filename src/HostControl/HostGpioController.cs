#if TargetDef_Appl_CodingIOT_2021_01_F_IOT64_Rpi4

using Windows.Devices.Gpio;

namespace caltatra.UwpDevTools.HostControl
{
    class HostGpioController
    {
        private volatile bool m_Initialized = false;
        private GpioController m_GpioController = null;

        /* Raspberry PI IO definitions
         * GPIO 17 = PIN 11 - IN1
         * GPIO 18 = PIN 12 - IN2
         * GPIO  6 = PIN 31 - OUT1
         * GPIO 12 = PIN 32 - OUT2
         * GPIO  4 = PIN  7 - SER_DTR
         * GPIO 13 = PIN 33 - 12V_EN
         * 
         * GPIO 22 = PIN 15 - DISP_EN
         * GPIO 27 = PIN 13 - LED_grn
         * GPIO 24 = PIN 18 - LED_red
         * GPIO 23 = PIN 16 - DISP_RESET
         * 
         * SCL1    = PIN  5 - I2C
         * SDA1    = PIN  3 - I2C
         */
        private const int PinNo_In1 = 17;
        private const int PinNo_In2 = 18;

        private const int PinNo_Out1 = 6;
        private const int PinNo_Out2 = 12;

        private const int PinNo_SerialDtr = 4;
        private const int PinNo_12V_EN = 13;

        private const int PinNo_DisplayEnable = 22;
        private const int PinNo_DisplayReset = 23;

        private const int PinNo_LEDred = 24;
        private const int PinNo_LEDgreen = 27;

        internal GpioPin In1;
        internal GpioPin In2;
        internal GpioPin Out1;
        internal GpioPin Out2;
        private GpioPin SerialDtr;
        private GpioPin Power12VPin;
        private GpioPin DisplayEnablePin;
        private GpioPin DisplayResetPin;
        internal GpioPin GreenLED;
        internal GpioPin RedLED;

        private HostGpioController()
        {
            Initialize();
        }

        ~HostGpioController()
        {
            // Release GPIO pins
            In1.Dispose();
            In2.Dispose();
            Out1.Write(GpioPinValue.High);
            Out1.Dispose();
            Out2.Write(GpioPinValue.High);
            Out2.Dispose();
            SerialDtr.Write(GpioPinValue.High);
            SerialDtr.Dispose();
            Power12VPin.Write(GpioPinValue.Low);
            Power12VPin.Dispose();
            DisplayResetPin.Write(GpioPinValue.Low);
            DisplayResetPin.Dispose();
            DisplayEnablePin.Write(GpioPinValue.High);
            DisplayEnablePin.Dispose();
            GreenLED.Write(GpioPinValue.Low);
            GreenLED.Dispose();
            RedLED.Write(GpioPinValue.Low);
            RedLED.Dispose();

            // Release GPIO controller
            m_GpioController = null;
        }

        private static readonly object lockObjectInstance = new object();
        private static HostGpioController m_Instance = null;

        public static HostGpioController Instance
        {
            get
            {
                lock (lockObjectInstance)
                {
                    if (m_Instance == null)
                    {
                        m_Instance = new HostGpioController();
                    }

                    return m_Instance;
                }
            }
        }

        private void Initialize()
        {
            if (m_Initialized) return;

            try
            {
                m_GpioController = GpioController.GetDefault();

                /* Raspberry PI IO definitions
                 * GPIO 17 = PIN 11 - IN1
                 * GPIO 18 = PIN 12 - IN2
                 * GPIO  6 = PIN 31 - OUT1
                 * GPIO 12 = PIN 32 - OUT2
                 * GPIO  4 = PIN  7 - SER_DTR
                 * GPIO 13 = PIN 33 - 12V_EN
                 * 
                 * GPIO 22 = PIN 15 - DISP_EN
                 * GPIO 27 = PIN 13 - LED_grn
                 * GPIO 24 = PIN 18 - LED_red
                 * GPIO 23 = PIN 16 - DISP_RESET
                 * 
                 * SCL1    = PIN  5 - I2C
                 * SDA1    = PIN  3 - I2C
                 */

                In1 = m_GpioController.OpenPin(PinNo_In1);
                In1.SetDriveMode(GpioPinDriveMode.Input);
                In2 = m_GpioController.OpenPin(PinNo_In2);
                In2.SetDriveMode(GpioPinDriveMode.Input);
                Out1 = m_GpioController.OpenPin(PinNo_Out1);
                Out1.SetDriveMode(GpioPinDriveMode.Output);
                Out1.Write(GpioPinValue.High);
                Out2 = m_GpioController.OpenPin(PinNo_Out2);
                Out2.SetDriveMode(GpioPinDriveMode.Output);
                Out2.Write(GpioPinValue.High);
                SerialDtr = m_GpioController.OpenPin(PinNo_SerialDtr);
                SerialDtr.SetDriveMode(GpioPinDriveMode.Output);
                SerialDtr.Write(GpioPinValue.High);
                Power12VPin = m_GpioController.OpenPin(PinNo_12V_EN);
                Power12VPin.SetDriveMode(GpioPinDriveMode.Output);
                Power12VPin.Write(GpioPinValue.High);
                DisplayResetPin = m_GpioController.OpenPin(PinNo_DisplayReset);
                DisplayResetPin.SetDriveMode(GpioPinDriveMode.Output);
                DisplayResetPin.Write(GpioPinValue.High);
                DisplayEnablePin = m_GpioController.OpenPin(PinNo_DisplayEnable);
                DisplayEnablePin.SetDriveMode(GpioPinDriveMode.Output);
                DisplayEnablePin.Write(GpioPinValue.Low);
                GreenLED = m_GpioController.OpenPin(PinNo_LEDgreen);
                GreenLED.SetDriveMode(GpioPinDriveMode.Output);
                GreenLED.Write(GpioPinValue.Low);
                RedLED = m_GpioController.OpenPin(PinNo_LEDred);
                RedLED.SetDriveMode(GpioPinDriveMode.Output);
                RedLED.Write(GpioPinValue.Low);

                m_Initialized = true;
            }
            catch (System.Exception ex)
            {
                // Reported, and the pins opened so far released, so the next call can open them again.
                Tracer.WriteLine("HostGpioController: " + ex.Message);
                foreach (GpioPin pin in new[] { In1, In2, Out1, Out2, SerialDtr, Power12VPin, DisplayResetPin, DisplayEnablePin, GreenLED, RedLED })
                    pin?.Dispose();
                In1 = In2 = Out1 = Out2 = SerialDtr = Power12VPin = DisplayResetPin = DisplayEnablePin = GreenLED = RedLED = null;
            }
        }

        /*
         *  Host GPIO functions
         */
        internal void Serial_SetDtrEnable(bool _enable)
        {
            Initialize();

            if (_enable)
            {
                if (SerialDtr.Read() != GpioPinValue.Low)
                {
                    SerialDtr.Write(GpioPinValue.Low);
                }
            }
            else
            {
                if (SerialDtr.Read() != GpioPinValue.High)
                {
                    SerialDtr.Write(GpioPinValue.High);
                }
            }
        }

        internal void Supply12v_SetEnable(bool _enable)
        {
            Initialize();

            if (_enable)
            {
                if (Power12VPin.Read() != GpioPinValue.Low)
                {
                    Power12VPin.Write(GpioPinValue.Low);
                }
            }
            else
            {
                if (Power12VPin.Read() != GpioPinValue.High)
                {
                    Power12VPin.Write(GpioPinValue.High);
                }
            }
        }

        internal void Display_SetEnable(bool _enable)
        {
            Initialize();

            if (_enable)
            {
                if (DisplayResetPin.Read() != GpioPinValue.High)
                {
                    DisplayResetPin.Write(GpioPinValue.High);
                }

                if (DisplayEnablePin.Read() != GpioPinValue.High)
                {
                    DisplayEnablePin.Write(GpioPinValue.High);
                }
            }
            else
            {
                if (DisplayResetPin.Read() != GpioPinValue.Low)
                {
                    DisplayResetPin.Write(GpioPinValue.Low);
                }

                if (DisplayEnablePin.Read() != GpioPinValue.Low)
                {
                    DisplayEnablePin.Write(GpioPinValue.Low);
                }
            }
        }

        internal void Display_SetReset(int _timeResetSetMs = 10)
        {
            Initialize();

            DisplayResetPin.Write(GpioPinValue.Low);
            ThreadFunctions.Sleep(_timeResetSetMs);
            DisplayResetPin.Write(GpioPinValue.High);
        }
    }
}

#endif
