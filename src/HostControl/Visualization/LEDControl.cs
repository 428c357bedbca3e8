/*
 * Drives two GPIO lights, red and green, by queuing requests and playing them back on one
 * background worker per light, so callers never wait through delays or blink times. Each public
 * call runs Initialize, then appends an on/off, blink or toggle request to that light's list under
 * its spin lock. The light's worker drains the list, trims a long batch with RemoveNotNeeded and
 * runs the requests in order, sleeping for their delays. Pin writes go through a per-light
 * semaphore, and a per-light cancellation token is handed to each sleep. The volatile
 * m_Initialized flag ties these together: Initialize sets it before starting the workers, the
 * workers loop while it holds, and Dispose clears it before tearing down.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Gpio;

namespace caltatra.UwpDevTools.HostControl.Visualization
{
    public static class LEDControl
    {
        /// <summary>
        /// Each value selects its own pin, request list, spin lock, semaphore, cancellation source
        /// and worker; any other value matches no case, so the switches do nothing for it and
        /// GetCancellationToken returns CancellationToken.None.
        /// </summary>
        public enum LEDs
        {
            LEDRed,
            LEDGreen
        }

        /// <summary>
        /// Created in Initialize, then cancelled and set to null in Dispose; the worker passes the
        /// token to every sleep, so Dispose can signal a pending wait.
        /// </summary>
        private static CancellationTokenSource m_GreenLedCancellationTS;
        private static CancellationTokenSource m_RedLedCancellationTS;
        /// <summary>
        /// Volatile so the workers' loop condition and per-request checks see Dispose clearing it
        /// without other locking; once set, it also makes Initialize an immediate return.
        /// </summary>
        private static volatile bool m_Initialized = false;
        /// <summary>
        /// Pin objects are taken from HostGpioController.Instance in Initialize and set to null at
        /// the end of Dispose.
        /// </summary>
        private static GpioPin GreenLED;
        private static GpioPin RedLED;

        /// <summary>
        /// Pending green requests: public calls append under m_GreenListSpinLock, and the green
        /// worker copies and clears the whole list under the same lock, so each request is handed
        /// over once.
        /// </summary>
        private static List<LedOperationBase> m_GreenLedOpList;
        private static SpinLock m_GreenListSpinLock;

        /// <summary>
        /// Same pairing as the green list and lock, for the red light and its worker.
        /// </summary>
        private static List<LedOperationBase> m_RedLedOpList;
        private static SpinLock m_RedListSpinLock;

        /// <summary>
        /// Returns true at once when already initialized, so every public call can run it cheaply.
        /// It returns false if setup throws, for example when the GPIO controller is not available.
        /// Synchronized, so two first calls at once set up one set of lists and workers.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static bool Initialize()
        {
            // A failure before the flag is set below leaves it false, so the next public call
            // tries the whole setup again.
            if (m_Initialized)
                return true;

            try
            {
                // New sources, semaphores, locks and lists replace any left over from an earlier
                // Dispose, so a re-initialised class starts with empty queues.
                m_GreenLedCancellationTS = new CancellationTokenSource();
                m_RedLedCancellationTS = new CancellationTokenSource();

                m_LockSemaphoreGreen = new System.Threading.SemaphoreSlim(1, 1);
                m_LockSemaphoreRed = new System.Threading.SemaphoreSlim(1, 1);

                m_GreenListSpinLock = new SpinLock();
                m_RedListSpinLock = new SpinLock();

                // Any exception from here on lands in the catch and becomes a false return.
                GreenLED = HostGpioController.Instance.GreenLED;
                RedLED = HostGpioController.Instance.RedLED;

                m_GreenLedOpList = new List<LedOperationBase>();
                m_RedLedOpList = new List<LedOperationBase>();
                // Must be true before the workers start, because each worker loops only while it
                // is set and would otherwise exit at once.
                m_Initialized = true;

                // LongRunning asks the scheduler for a dedicated thread, which suits a worker that
                // loops and sleeps for as long as the class is initialised; the task is neither
                // stored nor awaited.
                Task.Factory.StartNew(() =>
                {
                    Thread_HandleLed(LEDs.LEDGreen);
                }, TaskCreationOptions.LongRunning);

                Task.Factory.StartNew(() =>
                {
                    Thread_HandleLed(LEDs.LEDRed);
                }, TaskCreationOptions.LongRunning);
            }
            catch
            {
                return false;
            }

            return true;
        }

        public static void Dispose()
        {
            // Cleared first so the workers stop at their next check and the Internal_ writers
            // return early instead of touching semaphores and pins released below.
            m_Initialized = false;

            // Each teardown step has its own try, so one failing step cannot skip the ones after
            // it.
            try
            {
                if (m_GreenLedCancellationTS != null)
                {
                    // Cancelling signals the token the workers hand to their sleeps; the source is
                    // then only dropped, not disposed.
                    m_GreenLedCancellationTS.Cancel();
                    m_GreenLedCancellationTS = null;
                }
            }
            catch
            {
                //Nothing to do
            }

            try
            {
                if (m_RedLedCancellationTS != null)
                {
                    m_RedLedCancellationTS.Cancel();
                    m_RedLedCancellationTS = null;
                }
            }
            catch
            {
                //Nothing to do
            }

            // The semaphores are disposed before the final pin writes, so those Low writes go
            // straight to the pins without them.
            try
            {
                if ( m_LockSemaphoreGreen != null )
                {
                    m_LockSemaphoreGreen.Dispose();
                    m_LockSemaphoreGreen = null;
                }
            }
            catch
            {
                //Nothing to do
            }

            try
            {
                if (m_LockSemaphoreRed != null)
                {
                    m_LockSemaphoreRed.Dispose();
                    m_LockSemaphoreRed = null;
                }
            }
            catch
            {
                //Nothing to do
            }

            try
            {
                // Both lights are driven off directly, whatever state the queued requests left;
                // requests still in the lists are never run, and the next Initialize replaces the
                // lists.
                if (GreenLED != null)
                    GreenLED.Write(GpioPinValue.Low);
            }
            catch
            {
                //Nothing to do
            }

            try
            {
                if (RedLED != null)
                    RedLED.Write(GpioPinValue.Low);
            }
            catch
            {
                //Nothing to do
            }

            GreenLED = null;
            RedLED = null;
        }

        /// <summary>
        /// Direct pin writes, used only by the worker threads. The semaphore serialises access to
        /// one pin, and any exception is swallowed so the worker keeps running. After Dispose they
        /// do nothing, so a worker that wakes late does not set the class up again.
        /// </summary>
        private static void Internal_LEDon(LEDs _led)
        {
            if (!m_Initialized)
                return;

            try
            {
                switch (_led)
                {
                    case LEDs.LEDRed:
                        m_LockSemaphoreRed.Wait();
                        RedLED.Write(GpioPinValue.High);
                        m_LockSemaphoreRed.Release();
                        break;

                    case LEDs.LEDGreen:
                        m_LockSemaphoreGreen.Wait();
                        GreenLED.Write(GpioPinValue.High);
                        m_LockSemaphoreGreen.Release();
                        break;
                }
            }
            catch
            {
                //Nothing to do
            }

            return;
        }

        private static void Internal_LEDoff(LEDs _led)
        {
            if (!m_Initialized)
                return;

            try
            {
                switch (_led)
                {
                    case LEDs.LEDRed:
                        m_LockSemaphoreRed.Wait();
                        RedLED.Write(GpioPinValue.Low);
                        m_LockSemaphoreRed.Release();
                        break;

                    case LEDs.LEDGreen:
                        m_LockSemaphoreGreen.Wait();
                        GreenLED.Write(GpioPinValue.Low);
                        m_LockSemaphoreGreen.Release();
                        break;
                }
            }
            catch
            {
                //Nothing to do
            }
        }

        private static void Internal_LEDtoggle(LEDs _led)
        {
            if (!m_Initialized)
                return;

            try
            {
                switch (_led)
                {
                    case LEDs.LEDRed:
                        m_LockSemaphoreRed.Wait();
                        // The pin's current level is read and the opposite written while the
                        // semaphore is held, so no other guarded write can land between the read
                        // and the write.
                        switch (RedLED.Read())
                        {
                            case GpioPinValue.High:
                                RedLED.Write(GpioPinValue.Low);
                                break;

                            case GpioPinValue.Low:
                                RedLED.Write(GpioPinValue.High);
                                break;
                        }
                        m_LockSemaphoreRed.Release();
                        break;

                    case LEDs.LEDGreen:
                        m_LockSemaphoreGreen.Wait();
                        switch (GreenLED.Read())
                        {
                            case GpioPinValue.High:
                                GreenLED.Write(GpioPinValue.Low);
                                break;

                            case GpioPinValue.Low:
                                GreenLED.Write(GpioPinValue.High);
                                break;
                        }
                        m_LockSemaphoreGreen.Release();
                        break;
                }
            }
            catch
            {
                //Nothing to do
            }
        }

        /// <summary>
        /// Reads the source field at each call, so a worker's sleep always uses whichever source
        /// Initialize created most recently.
        /// </summary>
        private static System.Threading.CancellationToken GetCancellationToken(LEDs _led)
        {
            switch (_led)
            {
                case LEDs.LEDRed:
                    return m_RedLedCancellationTS.Token;

                case LEDs.LEDGreen:
                    return m_GreenLedCancellationTS.Token;
            }

            return System.Threading.CancellationToken.None;
        }

        public static void TurnLEDon(LEDs _led)
        {
            // With zero delay the request carries DelayMs 0, so the worker switches the light as
            // soon as it reaches it, without sleeping.
            TurnLEDon(_led, TimeSpan.FromMilliseconds(0));
        }

        public static void TurnLEDon(LEDs _led,
                                    TimeSpan _delay)
        {
            // The return value is ignored: if setup failed, the list below is null, Add throws,
            // the catch returns and the request is dropped without notice.
            Initialize();

            switch (_led)
            {
                case LEDs.LEDRed:
                    bool takenRED = false;

                    try
                    {
                        // Enter sets takenRED only once the lock is held, and the finally exits
                        // only in that case, so an exception before acquisition never releases a
                        // lock this thread does not own.
                        m_RedListSpinLock.Enter(ref takenRED);

                        // The delay counts from when the worker reaches this request, not from
                        // this call: TurnLEDon(red, 100 ms) then TurnLEDoff(red, 100 ms) switches
                        // on about 100 ms and off about 200 ms after the worker picks them up. The
                        // cast truncates, so 0.9 ms becomes 0 and is not waited.
                        m_RedLedOpList.Add(new LedOp_OnOff(true, (int)_delay.TotalMilliseconds));
                        return;
                    }
                    catch
                    {
                        return;
                    }
                    finally
                    {
                        if (takenRED)
                            m_RedListSpinLock.Exit();
                    }

                case LEDs.LEDGreen:
                    bool takenGREEN = false;

                    try
                    {
                        m_GreenListSpinLock.Enter(ref takenGREEN);

                        m_GreenLedOpList.Add(new LedOp_OnOff(true, (int)_delay.TotalMilliseconds));
                        return;
                    }
                    catch
                    {
                        return;
                    }
                    finally
                    {
                        if (takenGREEN)
                            m_GreenListSpinLock.Exit();
                    }
            }
        }

        public static void TurnLEDoff(LEDs _led)
        {
            TurnLEDoff(_led, TimeSpan.FromMilliseconds(0));
        }

        public static void TurnLEDoff(LEDs _led,
                                    TimeSpan _delay)
        {
            Initialize();

            switch (_led)
            {
                case LEDs.LEDRed:
                    bool takenRED = false;

                    try
                    {
                        m_RedListSpinLock.Enter(ref takenRED);

                        // As in TurnLEDon, but the request carries false, so the worker writes Low
                        // once its delay has passed.
                        m_RedLedOpList.Add(new LedOp_OnOff(false, (int)_delay.TotalMilliseconds));
                        return;
                    }
                    catch
                    {
                        return;
                    }
                    finally
                    {
                        if (takenRED)
                            m_RedListSpinLock.Exit();
                    }

                case LEDs.LEDGreen:
                    bool takenGREEN = false;

                    try
                    {
                        m_GreenListSpinLock.Enter(ref takenGREEN);

                        m_GreenLedOpList.Add(new LedOp_OnOff(false, (int)_delay.TotalMilliseconds));
                        return;
                    }
                    catch
                    {
                        return;
                    }
                    finally
                    {
                        if (takenGREEN)
                            m_GreenListSpinLock.Exit();
                    }
            }
        }

        /// <summary>
        /// Used by BlinkLED without a duration and by the parameterless LedOp_Blink constructor.
        /// </summary>
        private static TimeSpan m_DefaultBlinkTime = TimeSpan.FromMilliseconds(200);
        private static TimeSpan m_FastBlinkTime = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Created in Initialize and disposed in Dispose; each one serialises the worker's writes
        /// to one pin.
        /// </summary>
        private static SemaphoreSlim m_LockSemaphoreGreen = null;
        private static SemaphoreSlim m_LockSemaphoreRed = null;

        /// <summary>
        /// Blinks the specified led for the fast blink time (100 ms)
        /// </summary>
        /// <param name="_led">Selected led</param>
        public static void BlinkLEDFast(LEDs _led)
        {
            BlinkLED(_led, m_FastBlinkTime);
        }

        /// <summary>
        /// Blinks the specified led for the time defined in default (200 ms)
        /// </summary>
        /// <param name="_led">Selected led</param>
        public static void BlinkLED(LEDs _led)
        {
            BlinkLED(_led, m_DefaultBlinkTime);
        }

        /// <summary>
        /// Blinks the specified led for the time defined for led on (ON), then turns it off
        /// </summary>
        /// <param name="_led">Selected led</param>
        /// <param name="_durationON">Time the led shall be on</param>
        public static void BlinkLED(LEDs _led,
                                    TimeSpan _durationON)
        {
            Initialize();

            switch (_led)
            {
                case LEDs.LEDRed:
                    bool takenRED = false;

                    try
                    {
                        m_RedListSpinLock.Enter(ref takenRED);

                        // The worker turns the light on, sleeps TimeOnMs and turns it off, so a
                        // blink ends Low whatever came before; a zero or negative time skips the
                        // sleep, and later requests wait until the blink ends.
                        m_RedLedOpList.Add(new LedOp_Blink((int)_durationON.TotalMilliseconds));
                        return;
                    }
                    catch
                    {
                        return;
                    }
                    finally
                    {
                        if (takenRED)
                            m_RedListSpinLock.Exit();
                    }

                case LEDs.LEDGreen:
                    bool takenGREEN = false;

                    try
                    {
                        m_GreenListSpinLock.Enter(ref takenGREEN);

                        m_GreenLedOpList.Add(new LedOp_Blink((int)_durationON.TotalMilliseconds));
                        return;
                    }
                    catch
                    {
                        return;
                    }
                    finally
                    {
                        if (takenGREEN)
                            m_GreenListSpinLock.Exit();
                    }
            }
        }

        /// <summary>
        /// Toggles the selected led
        /// </summary>
        /// <param name="_led">Selected led</param>
        public static void ToggleLED(LEDs _led)
        {
            // With zero delay the worker inverts the pin as soon as it reaches this request.
            ToggleLED(_led, TimeSpan.FromMilliseconds(0));
        }

        /// <summary>
        /// Toggles the selected led
        /// </summary>
        /// <param name="_led">Selected led</param>
        /// <param name="_delay">How long to wait before toggle led</param>
        public static void ToggleLED(LEDs _led,
                                    TimeSpan _delay)
        {
            Initialize();

            switch (_led)
            {
                case LEDs.LEDRed:
                    bool takenRED = false;

                    try
                    {
                        m_RedListSpinLock.Enter(ref takenRED);

                        // A toggle inverts whatever level the pin has when the worker reaches it,
                        // so its effect depends on the requests queued before it.
                        m_RedLedOpList.Add(new LedOp_Toggle((int)_delay.TotalMilliseconds));
                        return;
                    }
                    catch
                    {
                        return;
                    }
                    finally
                    {
                        if (takenRED)
                            m_RedListSpinLock.Exit();
                    }

                case LEDs.LEDGreen:
                    bool takenGREEN = false;

                    try
                    {
                        m_GreenListSpinLock.Enter(ref takenGREEN);

                        m_GreenLedOpList.Add(new LedOp_Toggle((int)_delay.TotalMilliseconds));
                        return;
                    }
                    catch
                    {
                        return;
                    }
                    finally
                    {
                        if (takenGREEN)
                            m_GreenListSpinLock.Exit();
                    }
            }
        }

        /// <summary>
        /// Worker body for one light, running on its own long-running task until m_Initialized is
        /// cleared.
        /// </summary>
        private static void Thread_HandleLed(LEDs _led)
        {
            // The batch is local to this worker and cleared after each run, so the shared lock is
            // held only for the copy and never during sleeps.
            List<LedOperationBase> opList = new List<LedOperationBase>();
            bool taken = false;

            while (m_Initialized)
            {
                // Any exception in a round is swallowed by the catch below, so the worker keeps
                // looping; only a cleared m_Initialized ends it.
                try
                {
                    // Reset each round because SpinLock.TryEnter requires the flag to be false on
                    // entry.
                    taken = false;

                    switch (_led)
                    {
                        case LEDs.LEDRed:

                            try
                            {
                                // TryEnter without a timeout gives up at once if a caller holds
                                // the lock; the batch then stays empty, the worker sleeps briefly
                                // and tries again next round.
                                m_RedListSpinLock.TryEnter(ref taken);
                                if (taken)
                                {
                                    // ToArray copies the requests before Clear, so the batch keeps
                                    // them once the shared list is emptied; requests queued while
                                    // the batch runs wait for the next round.
                                    opList.AddRange(m_RedLedOpList.ToArray());
                                    m_RedLedOpList.Clear();
                                }
                            }
                            finally
                            {
                                if (taken)
                                    m_RedListSpinLock.Exit();
                            }
                            break;

                        case LEDs.LEDGreen:

                            try
                            {
                                m_GreenListSpinLock.TryEnter(ref taken);
                                if (taken)
                                {
                                    opList.AddRange(m_GreenLedOpList.ToArray());
                                    m_GreenLedOpList.Clear();
                                }
                            }
                            finally
                            {
                                if (taken)
                                    m_GreenListSpinLock.Exit();
                            }
                            break;
                    }

                    if (opList.Count > 0)
                    {
                        #region Optimize
                        // Trims the batch in place before it runs; see RemoveNotNeeded for which
                        // requests survive.
                        RemoveNotNeeded(opList);
                        #endregion

                        for (int i = 0; i < opList.Count; i++)
                        {
                            // Checked before each request so Dispose stops the rest of a batch;
                            // the requests not run are discarded with the batch below.
                            if (!m_Initialized)
                                break;

                            // Each request is exactly one of three sibling types, so at most one
                            // of these branches runs for it.
                            if (opList[i] is LedOp_Blink)
                            {
                                Internal_LEDon(_led);

                                if ((opList[i] as LedOp_Blink).TimeOnMs > 0)
                                {
                                    // This sleep takes the light's cancellation token so Dispose
                                    // can cut a long blink short; Dispose itself switches the
                                    // light off.
                                    ThreadFunctions.Sleep((opList[i] as LedOp_Blink).TimeOnMs,
                                        GetCancellationToken(_led));
                                }

                                // After Dispose the cleared flag makes this return without
                                // writing, leaving the Low that Dispose wrote in place.
                                Internal_LEDoff(_led);
                            }

                            if (opList[i] is LedOp_Toggle)
                            {
                                if ((opList[i] as LedOp_Toggle).DelayMs > 0)
                                {
                                    ThreadFunctions.Sleep((opList[i] as LedOp_Toggle).DelayMs,
                                        GetCancellationToken(_led));
                                }

                                Internal_LEDtoggle(_led);
                            }

                            if (opList[i] is LedOp_OnOff)
                            {
                                if ((opList[i] as LedOp_OnOff).DelayMs > 0)
                                {
                                    ThreadFunctions.Sleep((opList[i] as LedOp_OnOff).DelayMs,
                                        GetCancellationToken(_led));
                                }

                                if ((opList[i] as LedOp_OnOff).TurnOn)
                                    Internal_LEDon(_led);
                                else
                                    Internal_LEDoff(_led);
                            }

                        }

                        opList.Clear();
                    }
                    else
                    {
                        // Idle wait when nothing was drained, so the worker polls the shared list
                        // instead of spinning.
                        ThreadFunctions.Sleep(50);
                    }
                }
                catch
                {
                    //Nothing
                }
            }
        }


        /// <summary>
        /// Removes some ON <-> OFF (Toggle) operations as these are not visible anyways
        /// </summary>
        /// <param name="_opList">The operation list to adapt</param>
        private static void RemoveNotNeeded(List<LedOperationBase> _opList)
        {
            // Batches of four or fewer run unchanged; longer ones keep the newest four requests,
            // or only their net effect when those four are all toggles.
            if (_opList.Count > 4)
            {
                List<LedOperationBase> opListRemove = new List<LedOperationBase>();

                // All but the newest four requests move to opListRemove: with 7 requests, indices
                // 0 to 2 move and 3 to 6 stay.
                opListRemove.AddRange(_opList.GetRange(0, _opList.Count - 4));
                _opList.RemoveRange(0, _opList.Count - 4);

                // If any of the remaining four is not a toggle, the batch ends as just these four
                // and the moved requests never run.
                bool onlyToggles = _opList[_opList.Count - 1] is LedOp_Toggle;

                if (onlyToggles)
                {
                    for (int i = _opList.Count - 2; i >= 0; i--)
                    {
                        onlyToggles = onlyToggles && _opList[i] is LedOp_Toggle;

                        if (!onlyToggles)
                            break;
                    }
                }

                if (onlyToggles)
                {
                    //Check for last blink operation

                    LedOperationBase lastBlinkOp = null;
                    // Starts at the four kept toggles and adds each moved toggle passed while
                    // walking back to the newest moved blink or on/off.
                    int togglesAfter = _opList.Count;

                    // The newest blink or on/off among the dropped operations wins. Of the toggles
                    // after it, one is kept when their number is odd.
                    for (int i = opListRemove.Count - 1; i >= 0; i--)
                    {
                        if (opListRemove[i] is LedOp_Blink)
                        {
                            lastBlinkOp = opListRemove[i];
                            break;
                        }

                        if (opListRemove[i] is LedOp_OnOff)
                        {
                            lastBlinkOp = opListRemove[i];
                            break;
                        }
                        togglesAfter++;
                    }

                    // When no blink or on/off is found, every request is a toggle; the four kept
                    // add an even count, so the moved count's parity decides: 7 toggles move 3,
                    // which is odd, so one toggle is kept, while 8 move 4 and the batch is
                    // cleared.
                    if (lastBlinkOp != null)
                    {
                        // Keeps togglesAfter % 2 toggles, the newest if one: moved [Blink, Toggle]
                        // plus four toggles gives 5 and the batch [Blink, Toggle]; moved [OnOff,
                        // Toggle, Toggle] gives 6 and just [OnOff]. The delays of removed toggles
                        // are not waited.
                        _opList.RemoveRange(0, _opList.Count - togglesAfter % 2);
                        _opList.Insert(0, lastBlinkOp);
                        return;
                    }
                    else
                    {
                        //Keep the toggles that leave the led at the same position

                        if (opListRemove.Count % 2 != 0)
                        {
                            //We have to delete 1 toggle operation
                            _opList.RemoveRange(0, _opList.Count - 1);
                            return;
                        }

                        _opList.Clear();
                        return;
                    }
                }
                else
                {
                    _opList.RemoveRange(0, _opList.Count - 4);
                }
            }
        }

        /// <summary>
        /// Marker base with no data; the worker picks each request's action from its runtime type.
        /// </summary>
        private class LedOperationBase
        {
            public LedOperationBase()
            {

            }
        }

        private class LedOp_Toggle : LedOperationBase
        {
            /// <summary>
            /// Milliseconds slept before the toggle; zero or less means no wait.
            /// </summary>
            public int DelayMs;

            public LedOp_Toggle()
                : base()
            {
                DelayMs = 0;
            }

            public LedOp_Toggle(int _delayMs)
                : this()
            {
                DelayMs = _delayMs;
            }
        }

        private class LedOp_OnOff : LedOperationBase
        {
            /// <summary>
            /// Level to write once DelayMs has been slept; true writes High, false writes Low.
            /// </summary>
            public bool TurnOn;
            public int DelayMs;

            public LedOp_OnOff(bool _on)
                : base()
            {
                TurnOn = _on;
                DelayMs = 0;
            }

            public LedOp_OnOff(bool _on, int _delayMs)
                : this(_on)
            {
                DelayMs = _delayMs;
            }
        }

        private class LedOp_Blink : LedOperationBase
        {
            /// <summary>
            /// Milliseconds the light stays on; this class calls only the int constructor, so the
            /// 200 ms default is always overwritten.
            /// </summary>
            public int TimeOnMs;

            public LedOp_Blink()
                : base()
            {
                TimeOnMs = (int)m_DefaultBlinkTime.TotalMilliseconds;
            }

            public LedOp_Blink(int _timeOn)
                : this()
            {
                TimeOnMs = _timeOn;
            }
        }
    }
}
