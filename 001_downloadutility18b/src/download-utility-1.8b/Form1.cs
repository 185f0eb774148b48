/*
 * Drives a serial-port firmware download to an antenna unit from a WinForms window. The user picks
 * a port, baud rate, antenna type and file, and those choices are saved to and restored from a
 * registry key under the current user. The download button opens the port, and from then on
 * DataReceivedHandler drives the work: it runs on the serial port's receive thread and steps a
 * per-antenna state machine over the device's text prompts. At the right prompt it raises
 * DownloadReady, whose handler streams the file in 1024-byte blocks on that same thread. Every UI
 * update from that thread, or from the re-enable timer, goes through Control.Invoke with the
 * delegate fields below.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.IO.Ports;
using System.IO;
using Microsoft.Win32;
using System.Timers;

namespace Download_Utility
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Delegate types for the UI-update methods. Background threads pass them to
        /// Control.Invoke, because controls must only be touched from the thread that created them.
        /// </summary>
        public delegate void ConsoleWritePtr(string newText);
        public delegate void ControlEnablePtr(bool bValue);
        public delegate void SetProgressRangePtr(long width);
        public delegate void SetProgressPtr(int value);
        public delegate void ProgressStepPtr(long location);

        //Antenna Type Enumerate
        private enum AntennaType
        {
            /// <summary>
            /// COTM is the first member, so it is the value nAntType keeps when no stored or
            /// selected antenna text matches any of the four names.
            /// </summary>
            COTM,
            COTP,
            MPT,
            Monitor
        }

        private System.Threading.Mutex mut = new System.Threading.Mutex(false);
        /// <summary>
        /// Baud rate chosen in the combo box. The port first opens at a fixed rate per antenna type
        /// and switches to this rate only after the device's first monitor prompt appears.
        /// </summary>
        int baud;
        //Pointers to thread functions
        public ControlEnablePtr ControlEnableDelegate;
        /// <summary>
        /// These are bound once in the constructor and only ever passed to Invoke on a control. The
        /// bound method therefore runs on the UI thread, even when it is called from the serial
        /// receive thread or the timer thread.
        /// </summary>
        public ConsoleWritePtr ConsoleWriteDelegate;
        public ProgressStepPtr ProgressStepDelegate;
        public SetProgressRangePtr SetProgressRangeDelegate;
        public SetProgressPtr SetProgressDelegate;
        //Returned download file
        string fileName;
        //Returned monitor file
        string monitorFileName;
        //Control Writing to Terminal window
        bool bWriteEnabled = true;
        //Event Handler Declarations
        public delegate void EventHandler(object sender, System.EventArgs e);
        /// <summary>
        /// Uses the nested EventHandler type declared just above, not System.EventHandler. It is
        /// raised synchronously from inside DataReceivedHandler, so its subscriber runs on the
        /// serial receive thread while further DataReceived callbacks are detached.
        /// </summary>
        public event EventHandler DownloadReady;
        //Backup Byte Queue
        string byteQueue;
        /// <summary>
        /// Count of 'S' bytes seen in the last file sent. After the device reports DONE, it is sent
        /// back as "N" plus five digits.
        /// </summary>
        long lineCount;
        /// <summary>
        /// Set from the antenna combo box on load and on each download click. It selects both the
        /// opening baud rate and which branch of the state machine handles incoming data.
        /// </summary>
        AntennaType nAntType;
        /// <summary>
        /// Cleared when DownloadHandler starts sending and set after EOT is written. Only the
        /// Monitor sequence waits on it, in its state 13.
        /// </summary>
        bool bDownloadDone;
        //Timer to re-enable the download button
        private static System.Timers.Timer aTimer;
        /// <summary>
        /// Reset to 0 on each download click and advanced only inside DataReceivedHandler. Each
        /// value means the device is waiting for one particular prompt. Values past the last case
        /// fall through to default, which does nothing.
        /// </summary>
        private int state; //Control the program flow based on the response from the device

        public Form1()
        {
            // Must come first, because the delegates below are bound to methods that use the
            // controls it creates.
            InitializeComponent();

            //Thread pointer initialization
            ControlEnableDelegate = new ControlEnablePtr(SetButtonState);
            ConsoleWriteDelegate = new ConsoleWritePtr(ConsoleWrite);
            ProgressStepDelegate = new ProgressStepPtr(ProgressStep);
            SetProgressRangeDelegate = new SetProgressRangePtr(SetProgressRange);
            SetProgressDelegate = new SetProgressPtr(SetProgress);
        }

        /// <summary>
        /// Fills the port list, attaches the receive and download handlers once for the form's
        /// lifetime, and restores the last saved selections from the registry.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            // Only ports present when the form loads are listed. A port plugged in later needs the
            // form to be restarted.
            string[] ports = SerialPort.GetPortNames();

            foreach (string port in ports)
            {
                comboBoxPorts.Items.Add(port);
            }

            // Attached here once. DataReceivedHandler detaches and re-attaches itself around each
            // callback, so at most one copy stays subscribed.
            serialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
            DownloadReady += new EventHandler(DownloadHandler);

            // CreateSubKey opens the key if it exists and creates it otherwise. On first run every
            // GetValue below returns null, and the controls keep their designer defaults.
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Ixvitra\DownloadUtility");

            //Get Port Name from Registry
            string comPort = (string)key.GetValue("Port");
            if (comPort != null)
            {
                comboBoxPorts.SelectedItem = comPort;
            }

            //Get Baud Rate from Registry
            string baudRate = (string)key.GetValue("Baud");
            if (baudRate != null)
            {
                comboBoxBaudRate.SelectedItem = baudRate;
            }

            //Get Antenna Type from Registry
            string antType = (string)key.GetValue("AntennaType");
            if (antType != null)
            {
                comboBoxAntType.SelectedItem = antType;
            }

            //Get File Name from Registry
            string fName = (string)key.GetValue("FileName");
            if (fName != null)
            {
                textBoxFilename.Text = fName;
            }

            // The text is matched with Contains, in the order COTP, COTM, MPT, Monitor. If nothing
            // matches, for example on first run, nAntType keeps its default of COTM.
            if(comboBoxAntType.Text.Contains("COTP"))
            {
                nAntType = AntennaType.COTP;
            }
            else if (comboBoxAntType.Text.Contains("COTM"))
            {
                nAntType = AntennaType.COTM;
            }
            else if (comboBoxAntType.Text.Contains("MPT"))
            {
                nAntType = AntennaType.MPT;
            }
            else if (comboBoxAntType.Text.Contains("Monitor"))
            {
                nAntType = AntennaType.Monitor;
            }

            key.Close();
        }

        /// <summary>
        /// Lets the user pick the download file. Monitor mode preselects the S19 filter; every
        /// other mode preselects HEX.
        /// </summary>
        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();

            dlg.Filter = "HEX files (*.hex)|*.hex|S19 files (*.s19)|*.s19|All files (*.*)|*.*";
            // nAntType here is the value from the last load or download click, not the current
            // combo box text. Changing the antenna type without downloading does not change the
            // default filter.
            if (nAntType == AntennaType.Monitor)
                dlg.FilterIndex = 2;
            else
                dlg.FilterIndex = 1;
            dlg.RestoreDirectory = true;

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                textBoxFilename.Text = dlg.FileName;
                // Also stores the choice in fileName or monitorFileName. The download click
                // overwrites both from the text box anyway, so what counts is the text box.
                if(nAntType != AntennaType.Monitor)
                    fileName = dlg.FileName;
                else
                    monitorFileName = dlg.FileName;
            }
        }
 
        /// <summary>
        /// Checks the inputs and saves them to the registry, opens the port at the antenna type's
        /// starting rate, and starts a 14-minute one-shot timer. The actual transfer happens later,
        /// in DataReceivedHandler, when the device starts sending prompts. Each failed check
        /// returns with the button still enabled.
        /// </summary>
        private void buttonDownload_Click(object sender, EventArgs e)
        {
            // Clears progress left over from a previous run before anything is sent.
            progressBarDownload.Value = 0;

            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Ixvitra\DownloadUtility");
            
            // Each setting is written to the registry as soon as it passes its check. A later
            // failed check still leaves the earlier values saved.
            if (comboBoxBaudRate.Text == "")
            {
                MessageBox.Show("Please Select a Port Baud Rate", "Baud Rate Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            else
            {
                // The combo box accepts typed text, so this conversion expects a whole number such
                // as "9600" or "38400".
                baud = Convert.ToInt32(comboBoxBaudRate.Text);
                key.SetValue("Baud", comboBoxBaudRate.Text);
            }

            if (comboBoxPorts.Text == "")
            {
                MessageBox.Show("Please Select a COM Port", "Port Name Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            else
            {
                key.SetValue("Port", comboBoxPorts.Text);
            }

            // Same Contains matching as in Form1_Load, but here nothing matching is an error.
            // Choosing Monitor also asks for a loader program, which is sent before the file named
            // in the text box.
            if (comboBoxAntType.Text.Contains("COTP"))
            {
                nAntType = AntennaType.COTP;
            }
            else if (comboBoxAntType.Text.Contains("COTM"))
            {
                nAntType = AntennaType.COTM;
            }
            else if (comboBoxAntType.Text.Contains("MPT"))
            {
                nAntType = AntennaType.MPT;
            }
            else if (comboBoxAntType.Text.Contains("Monitor"))
            {
                nAntType = AntennaType.Monitor;
                // Monitor mode sends two files. The loader picked here goes into fileName and is
                // sent first. The text-box file goes into monitorFileName and is swapped in after
                // the loader reports READY. Cancelling this dialog aborts the download.
                OpenFileDialog dlg = new OpenFileDialog();

                dlg.Filter = "HEX files (*.hex)|*.hex|S19 files (*.s19)|*.s19|All files (*.*)|*.*";
                dlg.FilterIndex = 1;
                dlg.RestoreDirectory = true;
                dlg.Title = "Select Monitor Loader Program";

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    fileName = dlg.FileName;
                }
                else
                {
                    return;
                }
            }
            else
            {
                MessageBox.Show("Please Select an Antenna Type", "Selection Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // Saved only after a valid type is chosen and, for Monitor, after a loader is picked.
            key.SetValue("AntennaType", comboBoxAntType.Text);

            if (textBoxFilename.Text == "")
            {
                MessageBox.Show("Please Select a Filename", "File Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            else
            {
                key.SetValue("FileName", textBoxFilename.Text);
            }

            // For Monitor the text-box file becomes the second download, so the loader chosen
            // above in fileName is kept.
            if(nAntType == AntennaType.Monitor)
                monitorFileName = textBoxFilename.Text;
            else
                fileName = textBoxFilename.Text;

            key.Close();

            // From here the button stays disabled until DownloadHandler finishes or the timer
            // below fires.
            buttonDownload.Enabled = false;
            // Clears prompt text from any previous session so old text cannot match a state's
            // check.
            byteQueue = "";
            state = 0;

            // COTP, COTM and Monitor start at 9600 and MPT at 38400. The port is closed first,
            // because PortName and the rate are being reassigned before it is reopened.
            if (nAntType == AntennaType.COTP || nAntType == AntennaType.COTM || nAntType == AntennaType.Monitor)
            {
                serialPort.Close();
                serialPort.BaudRate = 9600;
                serialPort.PortName = comboBoxPorts.Text;
            }
            else if (nAntType == AntennaType.MPT)
            {
                serialPort.Close();
                serialPort.BaudRate = 38400;
                serialPort.PortName = comboBoxPorts.Text;
            }

            // Short pause between closing the port and reopening it.
            System.Threading.Thread.Sleep(100);

            // A failed open is only reported. The method carries on and starts the timer, so the
            // button comes back only when the timer fires.
            try
            {
                serialPort.Open();
            }
            catch (UnauthorizedAccessException x)
            {
                MessageBox.Show(x.Message, "Port Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
            catch (InvalidOperationException x)
            {
                MessageBox.Show(x.Message, "Port Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
            catch (IOException x)
            {
                MessageBox.Show(x.Message, "Port Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }


            // buttonDownload will not be enabled until either a successful download (and power cycle)
            // or because the adaptor is an Monitor Download and doesn't receive a correct response ("G")
            // to the download command. In the latter case the power must also be cycled to restart the Earth
            // Station.
            // 
            // 14 minutes is used as a safety
            aTimer = new System.Timers.Timer(840000);
            // A new one-shot timer is created on every click, and aTimer always holds the latest
            // one. The COTM sequence disables it in its state 3.
            aTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);

            bWriteEnabled = true;
            aTimer.AutoReset = false;
            aTimer.Enabled = true;
        }

        /// <summary>
        /// Runs on a thread-pool thread when the timer expires, so it re-enables the button through
        /// Invoke rather than setting Enabled directly.
        /// </summary>
        private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            this.buttonDownload.Invoke(this.ControlEnableDelegate, true);
        }

        /// <summary>
        /// Runs on the serial port's receive thread each time data arrives. It appends the text to
        /// byteQueue, echoes it to the console, and advances the state machine for the current
        /// antenna type. Most states wait until byteQueue contains a prompt string, then write a
        /// reply, clear byteQueue and move to the next state.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;

            // Detaching for the duration of the callback stops a second DataReceived call from
            // running the state machine at the same time. The sleeps, dialogs and the whole file
            // transfer below can take a long time. The handler is re-attached on the normal exit
            // at the end.
            serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
            
            string indata;

            try
            {
                // ReadExisting returns whatever has arrived so far. A prompt can be split across
                // several callbacks, which is why most states test the accumulated byteQueue
                // instead of indata.
                indata = sp.ReadExisting();
            }
            catch (InvalidOperationException x)
            {
                this.textBoxConsole.Invoke(this.ConsoleWriteDelegate, x.Message);

                serialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
                return;
            }

            // Echoed through Invoke because this thread does not own the text box. ConsoleWrite
            // drops the text while bWriteEnabled is false.
            this.textBoxConsole.Invoke(this.ConsoleWriteDelegate, indata);

            // Prompts are searched for in this running buffer, which is cleared whenever a state
            // is satisfied.
            byteQueue += indata;

            // COTP and MPT follow the same nine-step sequence. The only difference is the text
            // that confirms the load in state 7.
            if (nAntType == AntennaType.COTP || nAntType == AntennaType.MPT)
            {
                switch (state)
                {
                    case 0:
                        // The first monitor prompt comes at the opening rate. Only after it
                        // appears does the port switch to the user's chosen rate.
                        if (byteQueue.Contains("TSS_MON"))
                        {
                            // Switching rates means closing and reopening the port. The short
                            // sleeps leave a gap around the reopen before the carriage returns are
                            // written.
                            if (sp.BaudRate != baud)
                            {
                                sp.Close();
                                sp.BaudRate = baud;
                                System.Threading.Thread.Sleep(50);
                                sp.Open();
                                System.Threading.Thread.Sleep(200);
                            }
                            // Three carriage returns, half a second apart, ask the device to print
                            // its prompt again at the new rate.
                            sp.Write("\r");			//Prompt
                            System.Threading.Thread.Sleep(500);

                            sp.Write("\r");			//Prompt
                            System.Threading.Thread.Sleep(500);
                            sp.Write("\r");
                            byteQueue = string.Empty;
                            state++;
                        }
                        break;

                    case 1:
                        // The device printed TSS_MON again, which confirms the new rate works, so
                        // the loader command "L" is sent.
                        if (byteQueue.Contains("TSS_MON"))
                        {
                            sp.Write("L");			//Prompt for the downloader command
                            byteQueue = string.Empty;

                            state++;
                        }
                        break;

                    // The loader announces its transfer protocol. Nothing is sent yet; the next
                    // state waits for its "G".
                    case 2:
                        if (byteQueue.Contains("YMODEM-G"))
                        {
                            byteQueue = string.Empty;
                            state++;
                        }
                        break;

                    case 3:
                        // This compares the whole chunk just read, not byteQueue. The step fires
                        // only when a single callback delivers exactly "G", and a "G" arriving
                        // together with other bytes does not count.
                        if (indata.Equals("G"))
                        {
                            // Only the file name, without its directory, is written. The second
                            // "G" that follows starts the data transfer.
                            serialPort.Write(Path.GetFileName(fileName));
                            byteQueue = string.Empty;
                            state++;
                        }
                        break;

                    case 4: //Send file to the Loader
                        // The second "G" tells this side to stream the file. DownloadReady runs
                        // DownloadHandler to completion before this line returns.
                        if (indata.Equals("G"))
                        {
                            if (DownloadReady != null)
                            {
                                DownloadReady(this, System.EventArgs.Empty);
                            }

                            byteQueue = string.Empty;

                            state++;
                        }
                        break;

                    case 5:
                        // The device prints DONE after the transfer. It is answered with the
                        // number of 'S' bytes counted while sending.
                        if (byteQueue.Contains("DONE"))
                        {
                            // For example, a lineCount of 42 gives "N00042". The count write sends
                            // that string's six characters.
                            string lineString = 'N' + lineCount.ToString("D5");
                            serialPort.Write(lineString.ToCharArray(), 0, lineCount.ToString("D5").Length + 1);

                            this.textBoxConsole.Invoke(this.ConsoleWriteDelegate, lineString);

                            state++;
                        }
                        break;

                    case 6:
                        // This runs on the next data arrival whatever that data is. If the port is
                        // not at 9600 it waits two seconds, then reopens at 9600. A close or open
                        // failure returns from this handler with state unchanged.
                        if (sp.BaudRate != 9600)
                        {
                            System.Threading.Thread.Sleep(2000);

                            try
                            {
                                sp.Close();
                            }
                            catch (IOException err)
                            {
                                MessageBox.Show(err.Message, "Port Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Stop);

                                return;
                            }

                            sp.BaudRate = 9600;
                            System.Threading.Thread.Sleep(100);

                            try
                            {
                                sp.Open();
                            }
                            catch (UnauthorizedAccessException err)
                            {
                                MessageBox.Show(err.Message, "Port Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Stop);

                                return;
                            }
                            catch (InvalidOperationException err)
                            {
                                MessageBox.Show(err.Message, "Port Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Stop);

                                return;
                            }

                            byteQueue = string.Empty;
                        }
                        // Advances even when the port was already at 9600, so the next callback
                        // checks for the completion text.
                        state++;
                        break;

                    case 7:
                        // MPT confirms completion with TEST. COTP confirms with READY, and after
                        // the user dismisses the dialog the application exits.
                        if (nAntType == AntennaType.MPT)
                        {
                            if (byteQueue.Contains("TEST"))
                            {
                                MessageBox.Show("Software Load Completed!!!", "Load Status",
                                    MessageBoxButtons.OK, MessageBoxIcon.None);
                                state++;
                            }
                        }
                        else
                        {
                            if (byteQueue.Contains("READY"))
                            {
                                DialogResult rslt = MessageBox.Show("Software Load Completed!!!", "Load Status",
                                        MessageBoxButtons.OK, MessageBoxIcon.None);
                                if (rslt == DialogResult.OK)
                                {
                                    Application.Exit();
                                }

                                state++;
                            }
                        }
                        break;

                    case 8:
                        // Final state: further device output is no longer shown in the console.
                        bWriteEnabled = false;
                        break;

                    default:    //Do Nothing
                        break;
                }
            }
            else if (nAntType == AntennaType.Monitor)
            {
                // Monitor first runs the same handshake as COTP to send the loader program. At
                // READY the port moves to 38400, the text-box file is swapped in, and a second
                // handshake prompted by "Monitor" sends it.
                switch (state)
                {
                    case 0:
                        if (byteQueue.Contains("TSS_MON"))
                        {
                            if (sp.BaudRate != baud)
                            {
                                sp.Close();
                                sp.BaudRate = baud;
                                System.Threading.Thread.Sleep(50);
                                sp.Open();
                                System.Threading.Thread.Sleep(200);
                            }
                            sp.Write("\r");			//Prompt
                            System.Threading.Thread.Sleep(500);

                            sp.Write("\r");			//Prompt
                            System.Threading.Thread.Sleep(500);
                            sp.Write("\r");
                            byteQueue = string.Empty;
                            state++;
                        }
                        break;

                    case 1:
                        if (byteQueue.Contains("TSS_MON"))
                        {
                            // Unlike the COTP branch, this pauses before sending "L".
                            System.Threading.Thread.Sleep(200);
                            sp.Write("L");			//Prompt for the downloader command
                            byteQueue = string.Empty;

                            state++;
                        }
                        break;

                    case 2:
                        if (byteQueue.Contains("YMODEM-G"))
                        {
                            byteQueue = string.Empty;
                            state++;
                        }
                        break;

                    case 3:
                        if (indata.Equals("G"))
                        {
                            serialPort.Write(Path.GetFileName(fileName));
                            byteQueue = string.Empty;
                            state++;
                        }
                        break;

                    case 4: //Send file to the Loader
                        if (indata.Equals("G"))
                        {
                            if (DownloadReady != null)
                            {
                                DownloadReady(this, System.EventArgs.Empty);
                            }

                            byteQueue = string.Empty;

                            state++;
                        }
                        break;

                    case 5:
                        if (byteQueue.Contains("DONE"))
                        {
                            string lineString = 'N' + lineCount.ToString("D5");
                            serialPort.Write(lineString.ToCharArray(), 0, lineCount.ToString("D5").Length + 1);

                            this.textBoxConsole.Invoke(this.ConsoleWriteDelegate, lineString);

                            state++;
                        }
                        break;

                    case 6:
                        if (sp.BaudRate != 9600)
                        {
                            System.Threading.Thread.Sleep(2000);

                            try
                            {
                                sp.Close();
                            }
                            catch (IOException err)
                            {
                                MessageBox.Show(err.Message, "Port Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Stop);

                                return;
                            }

                            sp.BaudRate = 9600;
                            System.Threading.Thread.Sleep(100);

                            try
                            {
                                sp.Open();
                            }
                            catch (UnauthorizedAccessException err)
                            {
                                MessageBox.Show(err.Message, "Port Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Stop);

                                return;
                            }
                            catch (InvalidOperationException err)
                            {
                                MessageBox.Show(err.Message, "Port Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Stop);

                                return;
                            }

                            byteQueue = string.Empty;
                        }
                        state++;
                        break;

                    case 7:
                        if (nAntType == AntennaType.MPT)
                        {
                            if (byteQueue.Contains("TEST"))
                            {
                                MessageBox.Show("Software Load Completed!!!", "Load Status",
                                    MessageBoxButtons.OK, MessageBoxIcon.None);
                                state++;
                            }
                        }
                        else
                        {
                            // The loader is in place. The user is told to start the monitor load
                            // on the handheld, and this waits until that dialog is dismissed
                            // before reconfiguring the port.
                            if (byteQueue.Contains("READY"))
                            {
                                MessageBox.Show("Choose SET TEST->Load Monitor on the handheld.", "Load Monitor",
                                    MessageBoxButtons.OK, MessageBoxIcon.None);
                                state++;

                                System.Threading.Thread.Sleep(2000);

                                try
                                {
                                    sp.Close();
                                }
                                catch (IOException err)
                                {
                                    MessageBox.Show(err.Message, "Port Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Stop);

                                    return;
                                }

                                // The second handshake runs at 38400 whatever the baud combo box
                                // holds.
                                sp.BaudRate = 38400;
                                System.Threading.Thread.Sleep(100);

                                try
                                {
                                    sp.Open();
                                }
                                catch (UnauthorizedAccessException err)
                                {
                                    MessageBox.Show(err.Message, "Port Error",
                                        MessageBoxButtons.OK, MessageBoxIcon.Stop);

                                    return;
                                }
                                catch (InvalidOperationException err)
                                {
                                    MessageBox.Show(err.Message, "Port Error",
                                        MessageBoxButtons.OK, MessageBoxIcon.Stop);

                                    return;
                                }

                                byteQueue = string.Empty;
                                // Swaps in the text-box file, so the next DownloadReady sends it
                                // instead of the loader.
                                fileName = monitorFileName;
                                // Console output is hidden until the "Monitor" prompt arrives in
                                // state 8.
                                bWriteEnabled = false;
                            }
                        }
                        break;

                    case 8:
                        // The monitor's prompt. Three carriage returns are written without the
                        // half-second gaps used in state 0.
                        if (byteQueue.Contains("Monitor"))
                        {
                            System.Threading.Thread.Sleep(200);
                            sp.Write("\r");			//Prompt

                            sp.Write("\r");			//Prompt
                            sp.Write("\r");
                            // Console echo resumes, so the second transfer's prompts are visible.
                            bWriteEnabled = true;
                            byteQueue = string.Empty;
                            state++;
                        }
                        break;

                    case 9:
                        if (byteQueue.Contains("Monitor"))
                        {
                            System.Threading.Thread.Sleep(200);
                            sp.Write("L");			//Prompt for the downloader command
                            byteQueue = string.Empty;

                            state++;
                        }
                        break;

                    case 10:
                        if (byteQueue.Contains("YMODEM-G"))
                        {
                            byteQueue = string.Empty;
                            state++;
                        }
                        break;

                    case 11:
                        if (indata.Equals("G"))
                        {
                            serialPort.Write(Path.GetFileName(fileName));
                            byteQueue = string.Empty;
                            state++;
                        }
                        break;

                    case 12: //Send file to the Loader
                        if (indata.Equals("G"))
                        {
                            if (DownloadReady != null)
                            {
                                DownloadReady(this, System.EventArgs.Empty);
                            }

                            byteQueue = string.Empty;

                            state++;
                        }
                        break;

                    case 13:
                        // bDownloadDone is set at the end of DownloadHandler, which already ran
                        // inside state 12. It is true on the next arrival unless that transfer
                        // failed partway.
                        if (bDownloadDone)
                        {
                            if (sp.BaudRate != 9600)
                            {
                                System.Threading.Thread.Sleep(2000);

                                try
                                {
                                    sp.Close();
                                }
                                catch (IOException err)
                                {
                                    MessageBox.Show(err.Message, "Port Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Stop);

                                    return;
                                }

                                sp.BaudRate = 9600;
                                System.Threading.Thread.Sleep(100);

                                try
                                {
                                    sp.Open();
                                }
                                catch (UnauthorizedAccessException err)
                                {
                                    MessageBox.Show(err.Message, "Port Error",
                                        MessageBoxButtons.OK, MessageBoxIcon.Stop);

                                    return;
                                }
                                catch (InvalidOperationException err)
                                {
                                    MessageBox.Show(err.Message, "Port Error",
                                        MessageBoxButtons.OK, MessageBoxIcon.Stop);

                                    return;
                                }

                                byteQueue = string.Empty;
                            }
                            state++;
                        }
                        break;

                    // The device prints READY after the second file is loaded. Dismissing the
                    // dialog exits the application.
                    case 14:
                        if (byteQueue.Contains("READY"))
                        {
                            DialogResult rslt = MessageBox.Show("Software Load Completed!!!", "Load Status",
                                    MessageBoxButtons.OK, MessageBoxIcon.None);
                            if (rslt == DialogResult.OK)
                            {
                                Application.Exit();
                            }

                            state++;
                        }
                        break;

                    case 15:
                        bWriteEnabled = false;
                        break;

                    default:    //Do Nothing
                        break;
                }
            }
            else
            {
                // Reached only for COTM, since the other three types are handled above. Its device
                // first prints MONITOR CHECK, and a break signal is needed to get the monitor
                // prompt.
                switch (state)
                {
                    case 0:
                        if (byteQueue.Contains("MONITOR CHECK"))
                        {
                            // Holds the line in the break state for one second, then releases it.
                            // The port is switched to the chosen rate only after that.
                            sp.BreakState = true;
                            System.Threading.Thread.Sleep(1000);
                            sp.BreakState = false;
                            System.Threading.Thread.Sleep(200);
                            if (sp.BaudRate != baud)
                            {
                                sp.Close();
                                sp.BaudRate = baud;
                                System.Threading.Thread.Sleep(50);
                                sp.Open();
                            }
                            sp.Write("\r");			//Prompt
                            System.Threading.Thread.Sleep(100);
                            sp.Write("\r");			//Prompt
                            byteQueue = string.Empty;
                            state++;
                        }
                        break;

                    case 1:
                        if (byteQueue.Contains("TSS_MON"))
                        {
                            sp.Write("L");			//Prompt for the downloader command
                            byteQueue = string.Empty;

                            state++;
                        }
                        break;

                    case 2:
                        if (byteQueue.Contains("YMODEM-G"))
                        {
                            byteQueue = string.Empty;
                            state++;
                        }
                        break;

                    case 3:
                        if (indata.Equals("G"))
                        {
                            // The COTM device accepted the download command, so the 14-minute
                            // re-enable timer is stopped. DownloadHandler re-enables the button
                            // when it finishes.
                            aTimer.Enabled = false;
                            serialPort.Write(Path.GetFileName(fileName));
                            state++;
                        }
                        break;

                    case 4: //Send file to the Loader
                        // Without a subscriber this state never advances. Unlike the other
                        // branches, byteQueue is cleared only when the event fires.
                        if (indata.Equals("G") && DownloadReady != null)
                        {
                            byteQueue = string.Empty;
                            DownloadReady(this, System.EventArgs.Empty);

                            state++;
                        }
                        break;

                    case 5:
                        if (byteQueue.Contains("DONE"))
                        {
                            string lineString = 'N' + lineCount.ToString("D5");
                            serialPort.Write(lineString.ToCharArray(), 0, lineCount.ToString("D5").Length + 1);

                            this.textBoxConsole.Invoke(this.ConsoleWriteDelegate, lineString);

                            byteQueue = string.Empty;
                            state++;
                        }
                        break;

                    case 6:
                        // Unlike the other branches, there is no two-second wait before the port
                        // is closed. Only a 500 ms pause comes between close and reopen.
                        if (sp.BaudRate != 9600)
                        {
                            try
                            {
                                sp.Close();
                            }
                            catch (IOException err)
                            {
                                MessageBox.Show(err.Message, "Port Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Stop);

                                return;
                            }

                            sp.BaudRate = 9600;

                            System.Threading.Thread.Sleep(500);

                            try
                            {
                                sp.Open();
                            }
                            catch (UnauthorizedAccessException err)
                            {
                                MessageBox.Show(err.Message, "Port Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Stop);

                                return;
                            }
                            catch (InvalidOperationException err)
                            {
                                MessageBox.Show(err.Message, "Port Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Stop);

                                return;
                            }
                        }
                        state++;
                        break;

                    case 7:
                        if (byteQueue.Contains("READY"))
                        {
                            DialogResult rslt = MessageBox.Show("Software Load Completed!!!", "Load Status",
                                    MessageBoxButtons.OK, MessageBoxIcon.None);
                            if (rslt == DialogResult.OK)
                            {
                                Application.Exit();
                            }

                            state++;
                        }
                        break;

                    case 8:
                        bWriteEnabled = false;
                        // Clearing the buffer here stops it from growing while later output keeps
                        // arriving after the sequence has ended.
                        byteQueue = string.Empty;
                        break;

                    default:    //Do Nothing
                        break;
                }
            }

            // Re-attaches the handler that was detached at entry, so the next arrival is
            // processed.
            serialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
        }

        private void SetButtonState(bool bValue)
        {
            this.buttonDownload.Enabled = bValue;
        }

        private void ConsoleWrite(string newText)
        {
            // While bWriteEnabled is false the text is dropped, not queued. Nothing hidden is
            // shown later.
            if (bWriteEnabled == true)
            {
                textBoxConsole.Text += newText;
            }
        }

        /// <summary>
        /// The location argument is not used. Each call advances the bar by its Step of 1024,
        /// matching one block.
        /// </summary>
        private void ProgressStep(long location)
        {
            progressBarDownload.PerformStep();
        }

        private void SetProgress(int value)
        {
            progressBarDownload.Value = value;
        }

        /// <summary>
        /// The range is the file length in bytes. A file over int.MaxValue bytes would not fit in
        /// this cast.
        /// </summary>
        private void SetProgressRange(long width)
        {
            progressBarDownload.Maximum = (int)width;
        }

        /// <summary>
        /// Streams fileName to the device as numbered 1024-byte blocks and then writes EOT. It runs
        /// synchronously on the serial receive thread, called from the state machine through
        /// DownloadReady. It counts 'S' bytes into lineCount and re-enables the download button
        /// when it is done.
        /// </summary>
        public void DownloadHandler(object sender, EventArgs e)
        {
            FileStream dwld;
            try
            {
                // If the file cannot be opened, a message is shown and the method returns.
                // bDownloadDone and the button are left unchanged.
                dwld = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            }
            catch (FileNotFoundException x)
            {
                MessageBox.Show(x.Message, "File Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Stop);

                return;
            }
            catch (System.Security.SecurityException x)
            {
                MessageBox.Show(x.Message, "File Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Stop);

                return;
            }
            catch (IOException x)
            {
                MessageBox.Show(x.Message, "File Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Stop);

                return;
            }

            // Buffer receives each read. Buffer2 is the fixed 1024-byte block that is actually
            // written, so a short final read still goes out as a full block.
            byte[] Buffer = new byte[1024];
            byte[] Buffer2 = new byte[1024];
            byte[] xmdmOut = new byte[3];
            byte[] xmdmEnd = new byte[2];

            // The sequence number is a byte, so it wraps from 255 back to 0 on the 256th block.
            byte SNo = 0x01;		//	YMODEM Block Seq. No. Start at 1

            try
            {
                if (dwld != null)
                {
                    BinaryReader reader = new BinaryReader(dwld);

                    this.progressBarDownload.Invoke(this.SetProgressDelegate, 0);
                    // The maximum is the file's byte count, and each block steps by 1024. A
                    // 2,500-byte file takes three steps: 1024, 2048, then 3072, which the bar
                    // clamps at 2500.
                    this.progressBarDownload.Invoke(this.SetProgressRangeDelegate, dwld.Length);
                    this.bDownloadDone = false;
                    
                    lineCount = 0;

                    using (dwld)
                    {
                        // One block per loop. A 2,500-byte file is sent as blocks 1, 2 and 3, and
                        // the last holds 452 data bytes followed by 572 zeros.
                        while (dwld.Position < dwld.Length)
                        {
                            //Block header: STX, sequence number, complement of sequence number
                            xmdmOut[0] = 0x02;
                            xmdmOut[1] = SNo;
                            // The third header byte is the bitwise complement of the sequence
                            // number. Block 1 sends 0x01 followed by 0xFE.
                            xmdmOut[2] = (byte)~SNo;
                            //Block trailer
                            xmdmEnd[0] = 0xAA;
                            xmdmEnd[1] = 0x55;

                            Array.Clear(Buffer, 0, 1024);
                            // ReadBytes returns a new array holding at most 1024 bytes. It is
                            // shorter only on the final read.
                            Buffer = reader.ReadBytes(1024);

                            // Counts every 'S' byte anywhere in the block, not only at the start
                            // of a record. This total is what is reported after DONE.
                            for (int i = 0; i < Buffer.Length; i++)
                            {
                                if (Buffer[i].Equals((byte)'S'))
                                    lineCount++;
                            }

                            serialPort.Write(xmdmOut, 0, 3);

                            //Pad the last block with zeros
                            Array.Clear(Buffer2, 0, 1024);
                            // Copies only the bytes actually read over the cleared block, so the
                            // rest of the final block stays zero.
                            Array.Copy(Buffer, Buffer2, Buffer.Length);
                            serialPort.Write(Buffer2, 0, 1024);

                            serialPort.Write(xmdmEnd, 0, 2);

                            // Updates the bar once per block, through Invoke, because this runs on
                            // the serial thread.
                            this.progressBarDownload.Invoke(this.ProgressStepDelegate, dwld.Position);
                            SNo++;
                        }

                        //End of transmission
                        byte[] eot = new byte[2];
                        // EOT is written as a single byte. The second array element is never sent.
                        eot[0] = 0x04;
                        serialPort.Write(eot, 0, 1);

                        dwld.Close();

                        // Re-enables the button only after the whole file and EOT are written. The
                        // flag that the Monitor sequence waits on is set after that.
                        this.buttonDownload.Invoke(this.ControlEnableDelegate, true);
                        this.bDownloadDone = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches any failure while reading or writing blocks, including serial write
                // errors. The using block has already closed the file by then, bDownloadDone stays
                // false and the button stays disabled.
                MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
            }
        }
    }
}
