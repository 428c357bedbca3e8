/*
 * Opens a serial port on a long-running background task and reports the outcome through
 * OpenPortCompleted. StartOpenPortThread closes a port that is already open, stores protocol and
 * port, and starts Thread_OpenPort. That task sets the baud rate from the protocol and fixed line
 * settings, then tries Open up to three times. Dispose sets a flag the task checks between steps,
 * and it clears the event.
 */
using caltatra.UwpDevTools.Communication.Protocols;
using caltatra.UwpDevTools.Communication.SerialPort;
using caltatra.UwpDevTools.Communication.USB;
using System;
using System.Threading.Tasks;
using Windows.Devices.SerialCommunication;

namespace caltatra.UwpDevTools.Communication.ReaderCheck
{
	/// <summary>
	/// Thread for opening SerialPort with automatic re-open feature
	/// </summary>
	public class ThreadOpenPort
	{
		public delegate void OpenPortCompletedEventHandler(bool _result, BaseSerialPort _serPort);
		public event OpenPortCompletedEventHandler OpenPortCompleted;

		/// <summary>
		/// Volatile because the caller thread writes these fields while the background task reads
		/// them.
		/// </summary>
		private volatile BaseSerialPort m_serialPort;
		private volatile bool m_dispose = false;
		private int m_protocol = 0;

		/// <summary>
		/// Dispose
		/// </summary>
		public void Dispose()
		{
			// The task returns without raising the event once this flag is set.
			m_dispose = true;
			OpenPortCompleted = null;
		}

		/// <summary>
		/// Start thread
		/// </summary>
		/// <param name="_protocol"></param>
		/// <param name="_serPort"></param>
		/// <returns></returns>
		public bool StartOpenPortThread(int _protocol, BaseSerialPort _serPort)
		{
			// Cleared again so an instance can be restarted after Dispose.
			m_dispose = false;

			m_protocol = _protocol;
			m_serialPort = _serPort;

			try
			{
				if (m_serialPort != null && m_serialPort.IsOpen)
				{
					// Closing first makes the task reconfigure and reopen the port; errors from
					// Close are ignored.
					m_serialPort.Close();
				}
			}
			catch { }

			try
			{
				Task.Factory.StartNew(() => { Thread_OpenPort(); }, TaskCreationOptions.LongRunning);
				Tracer.WriteLine($"Started OpenPortThread");
			}
			catch
			{
				// False only if starting the task throws; true does not mean the port opened,
				// which is reported by the event.
				return false;
			}

			return true;
		}

		/// <summary>
		/// Port opening thread
		/// </summary>
		private void Thread_OpenPort()
		{
			var isInitialized = false;
			var num = 0;
			try
			{
				while (!m_dispose)
				{
					// Polls every 500 ms while no port is set.
					if (m_serialPort == null)
					{
						if (!m_dispose)
						{
							ThreadFunctions.Sleep(500);
						}
						continue;
					}

					if (!isInitialized)
					{
						if (m_dispose)
							continue;
						// PROT_2000 uses 19200 baud only on UwpSerialPort and 57600 elsewhere;
						// isInitialized applies these settings once per run.
						switch (m_protocol)
						{
							case Constants.PROT_2000:
								if (m_serialPort is UwpSerialPort)
								{
									m_serialPort.BaudRate = 19200;
								}
								else
								{
									m_serialPort.BaudRate = 57600;
								}
								break;
							case Constants.PROT_3000:
							case Constants.PROT_V4:
								m_serialPort.BaudRate = 57600;
								break;
							case Constants.PROT_LEGIC:
							case Constants.PROT_CAEN:
								m_serialPort.BaudRate = 115200;
								break;
							default:
								m_serialPort.BaudRate = 57600;
								break;
						}

						m_serialPort.Parity = SerialParity.None;
						m_serialPort.StopBits = SerialStopBitCount.One;
						m_serialPort.Handshake = SerialHandshake.None;
						m_serialPort.RtsEnable = false;

						ThreadFunctions.Sleep(5);

						m_serialPort.DtrEnable = true;

						ThreadFunctions.Sleep(200);

						isInitialized = true;

						Tracer.WriteLine("OpenPortThread: SerialPort instance initialized");
					}

					if (m_dispose)
						continue;
					if (m_serialPort.IsOpen)
						break;
					try
					{
						if (m_dispose)
							continue;
						Tracer.WriteLine($"OpenPortThread: Open communication port");
						m_serialPort.Open();

						// Polls IsOpen every 100 ms for at most ten rounds, then leaves the loop
						// either way; the event reports the actual IsOpen.
						var i = 0;
						while (i < 1000)
						{
							if (m_dispose || m_serialPort.IsOpen) break;
							ThreadFunctions.Sleep(100);
							i += 100;
							Tracer.WriteLine($"OpenPortThread: Waiting for SerialPort to be opened");
						}
						break;
					}
					catch (Exception ex)
					{
						Tracer.WriteLine(ex.ToString());
						if (m_dispose)
							continue;
						ThreadFunctions.Sleep(100);
						num++;
						// num reaches 1 and 2 and retries; the third failure gives up and reports
						// false.
						if (num < 3)
							continue;
						break;
					}
				}
			}
			catch
			{
				//ignore
			}

			if (m_dispose)
				return;

			Tracer.WriteLine("OpenPortThread: Thread completed. Port Open: " + m_serialPort.IsOpen);
			OpenPortCompleted?.Invoke(m_serialPort.IsOpen, m_serialPort);
		}
	}
}
