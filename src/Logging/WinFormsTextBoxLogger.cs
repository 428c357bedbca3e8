/*
 * Writes log lines into a UWP TextBox by queuing each update on the box's dispatcher, so AddLine
 * can be called from any thread. Each update first adds a line break; when the text has grown past
 * MaxLength it clears the box and queues the program information lines again. New lines go at the
 * bottom and scroll into view, or at the top when LastLineTop is set. Dispose or a null box makes
 * later calls do nothing.
 */
using System;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using caltatra.UwpDevTools.DataStructures;

namespace caltatra.UwpDevTools.Logging
{
    /// <summary>
    /// Owh, why not :)
    /// </summary>
    public class WinFormsTextBoxLogger
    {
        #region Types

        private delegate void SetTextDelegate(string text);

        #endregion

        private TextBox m_textBox;

        public bool Enabled;

        public bool LastLineTop;

        public int MaxLength;

        /// <summary>
        /// Source of the header lines written by AddGeneralInfo; when it is null no header is
        /// written.
        /// </summary>
        public GeneralProgramInformation GeneralInfo;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="_tb">TextBox to log to, could be inizialized later</param>
        /// <param name="_enabled">log disable/enable</param>
        /// <param name="_lastLineTop">write last line to top</param>
        /// <param name="_maxTextBoxLength"></param>
        /// <param name="_generalInfo">ProgramInfoStruct</param>
        public WinFormsTextBoxLogger(TextBox _tb, bool _enabled, bool _lastLineTop, int _maxTextBoxLength, GeneralProgramInformation _generalInfo)
        {
            // The constructor only stores the box; AcceptsReturn and the scroll bars are set only
            // by SetTextBox.
            m_textBox = _tb;

            this.Enabled = _enabled;

            this.LastLineTop = _lastLineTop;

            this.MaxLength = _maxTextBoxLength;

            this.GeneralInfo = _generalInfo;
        }

        /// <summary>
        /// Deconstructor
        /// </summary>
        ~WinFormsTextBoxLogger()
        {
            // Only drops the reference; it has no other effect.
            m_textBox = null;
        }

        /// <summary>
        /// set a TextBox
        /// </summary>
        /// <param name="_tb"></param>
        public void SetTextBox(TextBox _tb)
        {
            m_textBox = _tb;

            if (m_textBox != null)
            {
                m_textBox.AcceptsReturn = true;
                ScrollViewer.SetVerticalScrollBarVisibility(m_textBox, ScrollBarVisibility.Auto);
                ScrollViewer.SetHorizontalScrollBarVisibility(m_textBox, ScrollBarVisibility.Auto);
            }
        }

        /// <summary>
        /// Each of the seven lines goes through AddLine, so nothing is written while Enabled is
        /// false.
        /// </summary>
        public void AddGeneralInfo()
        {
            if (this.GeneralInfo != null)
            {
                AddLine(string.Format("Company: {0}", this.GeneralInfo.Company));
                AddLine(string.Format("SW Name: {0}", this.GeneralInfo.SW_Name));
                AddLine(string.Format("SW Version: {0}", this.GeneralInfo.SW_Version));
                AddLine(string.Format("SW BuildDate: {0}", this.GeneralInfo.SW_BuildDate));
                AddLine(string.Format("SW StartTime: {0}", this.GeneralInfo.SW_StartTime));
                AddLine(string.Format("Lib Version: {0}", this.GeneralInfo.Lib_Version));
                AddLine(string.Format("OS Version: {0}", this.GeneralInfo.OS_Version));
            }
        }


        /// <summary>
        /// adds a new logging line
        /// </summary>
        /// <param name="_txt">text to add</param>
        public void AddLine(string _txt)
        {
            if (this.Enabled)
            {
                #region add string to textbox

                try
                {
                    // The handler writes to the box set now, even when Dispose or SetTextBox
                    // changes the field before it runs.
                    TextBox textBox = m_textBox;
                    if (textBox != null)
                    {
                        // RunAsync only queues the handler and is not awaited, so exceptions
                        // thrown inside the handler are not caught by the surrounding try.
                        textBox.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, new DispatchedHandler(() =>
                        {
                            #region filecheck

                            // The length is checked before the new line is added, so the box can
                            // exceed MaxLength by one line. With MaxLength 1000, a length of 1001
                            // clears the box, while 1000 does not.
                            if (textBox.Text.Length > MaxLength)
                            {
                                textBox.Text = string.Empty;
                                // Called on the dispatcher, this queues seven more handlers that
                                // run after this one, so the header lines come after the current
                                // line.
                                AddGeneralInfo();
                                textBox.Text += "\r\n";
                            }
                            else
                            {
                                textBox.Text += "\r\n";
                            }

                            #endregion

                            if (!LastLineTop)
                            {
                                textBox.Text += _txt;
                                // Moving the caret to the end keeps the newest line in view.
                                textBox.SelectionStart = textBox.Text.Length;
                            }
                            else
                            {
                                #region get the last line first

                                // The line break added earlier stays at the end, so in this mode
                                // the text also gains a trailing empty line on each call.
                                textBox.Text = _txt + "\r\n" + textBox.Text;

                                #endregion
                            }
                        }));
                    }
                }
                catch (Exception)
                {

                }

                #endregion
            }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // Later AddLine calls find no box and do nothing; handlers already queued still write
            // to the box they captured.
            m_textBox = null;
        }


    }
}
