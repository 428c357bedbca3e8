/*
 * Drives two GPIO inputs and two GPIO outputs taken from HostGpioController.Instance through
 * static methods. The public getters and setters initialize lazily on first use; Initialize turns
 * on the 12 V supply, takes the pins and forwards input edge changes as Input1Changed and
 * Input2Changed. Outputs use inverted logic: setting High writes Low to the pin, and reads are
 * flipped back the same way. Each pin has its own SpinLock so callers on different threads do not
 * interleave pin access, and Dispose drives both outputs High, which the getters then report as
 * Low.
 */
using System.Threading;

using Windows.Devices.Gpio;

namespace caltatra.UwpDevTools.HostControl
{
    public class IOControl
    {
        /// <summary>
        /// Both flags are volatile so a check on one thread sees a change made by Initialize or
        /// Dispose on another; while m_Disposing is true every public call returns Low or false at
        /// once.
        /// </summary>
        private static volatile bool m_Initialized = false;
        private static volatile bool m_Disposing = false;

        private static GpioPin In1;
        private static GpioPin In2;
        private static GpioPin Out1;
        private static GpioPin Out2;


        /// <summary>
        /// One lock per pin, so work on Out1 never waits on Out2 or on either input.
        /// </summary>
        private static SpinLock m_In1_SpinLock;
        private static SpinLock m_In2_SpinLock;
        private static SpinLock m_Out1_SpinLock;
        private static SpinLock m_Out2_SpinLock;

        public delegate void InputChangedEvent(object _sender, GpioPinEdge _edge);

        public static event InputChangedEvent Input1Changed;
        public static event InputChangedEvent Input2Changed;


        /// <summary>
        /// Returns true at once when already initialized; otherwise any exception during setup
        /// yields false.
        /// </summary>
        public static bool Initialize()
        {
            if (m_Initialized)
                return true;

            try
            {
                HostGpioController.Instance.Supply12v_SetEnable(true);

                m_In1_SpinLock = new SpinLock();
                m_In2_SpinLock = new SpinLock();
                m_Out1_SpinLock = new SpinLock();
                m_Out2_SpinLock = new SpinLock();

                In1 = HostGpioController.Instance.In1;
                In1.ValueChanged += In1_ValueChanged;

                In2 = HostGpioController.Instance.In2;
                In2.ValueChanged += In2_ValueChanged;

                Out1 = HostGpioController.Instance.Out1;

                Out2 = HostGpioController.Instance.Out2;
                
                // Set only after every step succeeds, so if setup throws the flag stays false and
                // the next public call runs Initialize again.
                m_Initialized = true;
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tears down in a fixed order: it blocks new public calls, drops subscribers, detaches pin
        /// handlers, then drives the outputs to their resting level.
        /// </summary>
        public static void Dispose()
        {
            m_Disposing = true;

            m_Initialized = false;

            // Clearing the events removes every external subscriber, so a later Initialize starts
            // with none.
            Input1Changed = null;
            Input2Changed = null;

            if (In1 != null)
                In1.ValueChanged -= In1_ValueChanged;
            if (In2 != null)
                In2.ValueChanged -= In2_ValueChanged;
            In1 = null;
            In2 = null;

            // Writing High puts each output in its inverted off state, which GetOut1 and GetOut2
            // read as Low; a failed write is ignored so teardown of the other pin still runs.
            try
            {
                if (Out1 != null)
                {
                    Out1.Write(GpioPinValue.High);
                }
            }
            catch
            {

            }

            try
            {
                if (Out2 != null)
                {
                    Out2.Write(GpioPinValue.High);
                }
            }
            catch
            {

            }

            Out1 = null;
            Out2 = null;

            // Clearing the flag lets a later public call initialize the pins again.
            m_Disposing = false;
        }


        /// <summary>
        /// Forwards the pin as sender and only the edge (rising or falling) from the event
        /// arguments.
        /// </summary>
        private static void In1_ValueChanged(GpioPin sender, GpioPinValueChangedEventArgs args)
        {
            // Dispatch GPIO_In1 input state change event
            Input1Changed?.Invoke(sender, args.Edge);
        }

        private static void In2_ValueChanged(GpioPin sender, GpioPinValueChangedEventArgs args)
        {
            // Dispatch GPIO_In2 input state change event
            Input2Changed?.Invoke(sender, args.Edge);
        }

        private static bool SetOutput1(GpioPinValue _value)
        {
            bool returnVal = false;
            
            bool lockTaken = false;
            try
            {
                m_Out1_SpinLock.Enter(ref lockTaken);

                // The pin is read once, as Dispose may clear Out1 meanwhile.
                GpioPin pin = Out1;
                pin?.Write(_value);

                // True only when a pin was present and the write did not throw; if Write throws,
                // the finally block releases the lock and the exception propagates.
                returnVal = pin != null;
            }
            finally
            {
                // Only give up the lock if you actually acquired it
                if (lockTaken) m_Out1_SpinLock.Exit();
            }

            return returnVal;
        }

        private static bool SetOutput2(GpioPinValue _value)
        {
            bool returnVal = false;

            bool lockTaken = false;
            try
            {
                m_Out2_SpinLock.Enter(ref lockTaken);

                GpioPin pin = Out2;
                pin?.Write(_value);


                returnVal = pin != null;
            }
            finally
            {
                // Only give up the lock if you actually acquired it
                if (lockTaken) m_Out2_SpinLock.Exit();
            }

            return returnVal;
        }
        
        private static GpioPinValue GetOutput1()
        {
            // High is the fallback when Out1 is null; after inversion the caller sees Low, the
            // same value as a disposed output.
            GpioPinValue returnVal = GpioPinValue.High;

            bool lockTaken = false;
            try
            {
                m_Out1_SpinLock.Enter(ref lockTaken);

                returnVal = Out1?.Read() ?? returnVal;
            }
            finally
            {
                // Only give up the lock if you actually acquired it
                if (lockTaken) m_Out1_SpinLock.Exit();
            }


            // Undoes the inverted wiring: a pin at Low reports High to callers, and a pin at High
            // reports Low.
            if (returnVal == GpioPinValue.Low)
                return GpioPinValue.High;
            else if (returnVal == GpioPinValue.High)
                return GpioPinValue.Low;
            else
                return returnVal;

            
        }

        private static GpioPinValue GetOutput2()
        {
            GpioPinValue returnVal = GpioPinValue.High;

            bool lockTaken = false;
            try
            {
                m_Out2_SpinLock.Enter(ref lockTaken);

                returnVal = Out2?.Read() ?? returnVal;
            }
            finally
            {
                // Only give up the lock if you actually acquired it
                if (lockTaken) m_Out2_SpinLock.Exit();
            }

            if (returnVal == GpioPinValue.Low)
                return GpioPinValue.High;
            else if (returnVal == GpioPinValue.High)
                return GpioPinValue.Low;
            else
                return returnVal;

        }

        /// <summary>
        /// Reads In1 without a null check, so it depends on GetIn1 having initialized the pins
        /// first.
        /// </summary>
        private static GpioPinValue GetInput1()
        {
            GpioPinValue returnVal = GpioPinValue.Low;

            bool lockTaken = false;
            try
            {
                m_In1_SpinLock.Enter(ref lockTaken);

                returnVal = In1.Read();
            }
            finally
            {
                // Only give up the lock if you actually acquired it
                if (lockTaken) m_In1_SpinLock.Exit();
            }

            return returnVal;
        }

        private static GpioPinValue GetInput2()
        {
            GpioPinValue returnVal = GpioPinValue.Low;

            bool lockTaken = false;
            try
            {
                m_In2_SpinLock.Enter(ref lockTaken);

                returnVal = In2.Read();
            }
            finally
            {
                // Only give up the lock if you actually acquired it
                if (lockTaken) m_In2_SpinLock.Exit();
            }

            return returnVal;
        }

        public static GpioPinValue GetIn1()
        {
            // During Dispose the pins may be cleared at any moment, so Low is returned without
            // touching them.
            if (m_Disposing) return GpioPinValue.Low;
         

            // The first call runs Initialize; if that fails the method returns Low instead of
            // reading an unset pin.
            if (!m_Initialized && !Initialize())
                return GpioPinValue.Low;

            return GetInput1();
        }

        public static GpioPinValue GetIn2()
        {
            if (m_Disposing) return GpioPinValue.Low;
         

            if (!m_Initialized && !Initialize())
                return GpioPinValue.Low;

            return GetInput2();
        }

        public static GpioPinValue GetOut1()
        {
            if (m_Disposing) return GpioPinValue.Low;
         

            if (!m_Initialized && !Initialize())
                return GpioPinValue.Low;

            return GetOutput1();
        }

        public static GpioPinValue GetOut2()
        {
            if (m_Disposing) return GpioPinValue.Low;
         

            if (!m_Initialized && !Initialize())
                return GpioPinValue.Low;

            return GetOutput2();
        }

        public static bool SetOut1(GpioPinValue _value)
        {
            if (m_Disposing) return false;

            if (!m_Initialized && !Initialize())
                return false;
            
            // Inverts the requested level before writing: High drives the pin Low and Low drives
            // it High.
            if (_value == GpioPinValue.High)
                return SetOutput1(GpioPinValue.Low);
            else if (_value == GpioPinValue.Low)
                return SetOutput1(GpioPinValue.High);

            // Any value other than High or Low writes nothing and reports failure.
            return false;
        }

        public static bool SetOut2(GpioPinValue _value)
        {
            if (m_Disposing) return false;

            if (!m_Initialized && !Initialize())
                return false;

            // Same inversion as SetOut1, applied to Out2.
            if (_value == GpioPinValue.High)
                return SetOutput2(GpioPinValue.Low);
            else if (_value == GpioPinValue.Low)
                return SetOutput2(GpioPinValue.High);

            return false;
        }
    }
}
