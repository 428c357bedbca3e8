// Stand-in for the Windows Runtime's Windows.Devices.Gpio: the host's GPIO controller, with the pins held in memory.
// A write that changes a pin's level raises ValueChanged with the edge, as an input wired to it would.
using System;
using System.Collections.Generic;

namespace Windows.Devices.Gpio
{
    public enum GpioPinValue
    {
        Low,
        High
    }

    public enum GpioPinEdge
    {
        FallingEdge,
        RisingEdge
    }

    public enum GpioPinDriveMode
    {
        Input,
        Output
    }

    public class GpioPinValueChangedEventArgs
    {
        internal GpioPinValueChangedEventArgs(GpioPinEdge _edge)
        {
            Edge = _edge;
        }

        public GpioPinEdge Edge { get; }
    }

    public class GpioController
    {
        private static readonly GpioController m_Default = new GpioController();
        private readonly Dictionary<int, GpioPin> m_Pins = new Dictionary<int, GpioPin>();

        public static GpioController GetDefault()
        {
            return m_Default;
        }

        /// <summary>Opens the pin; a pin opened again is the same pin, with its level kept.</summary>
        public GpioPin OpenPin(int _pinNumber)
        {
            lock (m_Pins)
            {
                if (!m_Pins.TryGetValue(_pinNumber, out GpioPin pin))
                    m_Pins[_pinNumber] = pin = new GpioPin(_pinNumber);
                return pin;
            }
        }
    }

    public class GpioPin : IDisposable
    {
        private GpioPinValue m_Value = GpioPinValue.Low;

        internal GpioPin(int _pinNumber)
        {
            PinNumber = _pinNumber;
        }

        public int PinNumber { get; }

        public GpioPinDriveMode DriveMode { get; private set; }

        public event Foundation.TypedEventHandler<GpioPin, GpioPinValueChangedEventArgs> ValueChanged;

        public void SetDriveMode(GpioPinDriveMode _driveMode)
        {
            DriveMode = _driveMode;
        }

        public GpioPinValue Read()
        {
            return m_Value;
        }

        public void Write(GpioPinValue _value)
        {
            if (m_Value == _value)
                return;
            m_Value = _value;
            ValueChanged?.Invoke(this, new GpioPinValueChangedEventArgs(_value == GpioPinValue.High ? GpioPinEdge.RisingEdge : GpioPinEdge.FallingEdge));
        }

        public void Dispose()
        {
        }
    }
}

namespace Windows.Foundation
{
    /// <summary>Stand-in for the Windows Runtime's typed event handler.</summary>
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
