/*
 * Drives a firmware update over a serial port: the user picks a port and baud rate, and the click
 * handler opens the port and arms a one-shot timer that sends a carriage return to prompt the
 * device. Every batch of received bytes lands in DataHandleRx, which appends it to the shared
 * arrayQueue and walks an rxState state machine. That machine waits for text prompts, answers
 * them, and raises DownloadEventHandler so DownloadHandler streams the image file in framed
 * 1024-byte blocks. It then moves the port to 9600 baud and steps the device's menus by queuing
 * two-byte pairs in button until the completion banner arrives and the application exits.
 * arrayQueue, rxState, button and serialPortIsReady are shared by the UI thread, the timer
 * callbacks and the serial receive thread, and UI changes from the other threads go through the
 * Invoke delegates.
 */
namespace Download_Utility
{
    using Microsoft.Win32;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;



    using System.Timers;
    using System.Windows.Forms.VisualStyles;
    using MessageBoxExample;
    /// <summary>
    /// Utility to allow serially downloading a file
    /// </summary>
    public partial class Form1 : Form
    {
        #region Designer controls
        /// <summary>
        /// Filled from SerialPort.GetPortNames at load; its Text becomes the port name and is saved
        /// under "Port".
        /// </summary>
        private ComboBox comboBoxPorts;
        private IContainer components;
        /// <summary>
        /// Holds the two entries of baudRateList; the selected item is parsed with Convert.ToInt32
        /// wherever a rate is needed.
        /// </summary>
        private ComboBox comboBoxBaudRates;
        private Label label1;
        private Label label22;
        private Button buttonDownload;
        /// <summary>
        /// The single port shared by the click handler, the CR timer callback, the receive state
        /// machine and DownloadHandler.
        /// </summary>
        private SerialPort serialPort;
        private Label label5;
        /// <summary>
        /// Its Step of 1024 equals the download block size, so each PerformStep advances the bar by
        /// one block of the file length set as Maximum.
        /// </summary>
        private ProgressBar progressBarDownload;
        private Mutex mut = new Mutex(false);
        /// <summary>
        /// Receive accumulator: each batch read from the port is appended, and the buffer is
        /// emptied by resizing to zero whenever a prompt is consumed, on errors, or when the port
        /// is reopened.
        /// </summary>
        private byte[] arrayQueue = new byte[0];
        /// <summary>
        /// Rate copied from the combo box at click time; case 0 reopens the port at this rate when
        /// the current rate is neither 38400 nor 9600.
        /// </summary>
        private int baud;
        /// <summary>
        /// Count of bytes equal to 'S' in the file sent, reset at the start of each download.
        /// </summary>
        long lineCount;
        /// <summary>
        /// Pending key pair for the device: a nonzero byte 0 means a pair is waiting, and it is
        /// written once the next time a 0xFC byte is seen. Byte 1 is the bitwise complement of byte
        /// 0 in every pair assigned here, such as 0x02 and 0xFD.
        /// </summary>
        byte[] button = new byte[2];
        #endregion

        /// <summary>
        /// Strings offered in the baud combo box; they must parse as integers because the selection
        /// goes through Convert.ToInt32.
        /// </summary>
        string[] baudRateList = { "9600", "38400" };

        public ControlEnablePtr ControlEnableDelegate;
        public ConsoleWritePtr ConsoleWriteDelegate;
        /// <summary>
        /// Callback for SerialPortInitTimer, bound to SerialPortSendCR.
        /// </summary>
        private System.Threading.TimerCallback tcb;
        /// <summary>
        /// Created stopped; OpenSerialPort arms it, and the callback stops it again after its first
        /// run.
        /// </summary>
        public System.Threading.Timer SerialPortInitTimer;
        /// <summary>
        /// Backing delegate for DownloadEventHandler, invoked in receive state 4 only when it is
        /// non-null.
        /// </summary>
        private EventHandler downloadEvent;
        /// <summary>
        /// One-shot timer started per click that re-enables the start button when it elapses.
        /// </summary>
        private static System.Timers.Timer aTimer;
        /// <summary>
        /// Gate for serial traffic: DataHandleRx drops every event while it is false, and
        /// SerialPortSendCR writes nothing. It is cleared before every open or close and set again
        /// after a successful open.
        /// </summary>
        private bool serialPortIsReady;

        public Form1()
        {
            InitializeComponent();
            // Create the delegates passed to the uploader/downloaders from here
            ControlEnableDelegate = new ControlEnablePtr(SetButtonState);
            ProgressStepDelegate = new ProgressStepPtr(ProgressStep);
            SetProgressRangeDelegate = new SetProgressRangePtr(SetProgressRange);
            SetProgressDelegate = new SetProgressPtr(SetProgress);
            // These delegates must exist before Form1_Load runs, because Load already invokes
            // StartButtonCaptionDelegate to set the first caption.
            StartButtonCaptionDelegate = new StartButtonCaptionPtr(SetStartButtonText);

            tcb = SerialPortSendCR;
            // Infinite due time and period keep the timer idle until OpenSerialPort calls Change.
            SerialPortInitTimer = new System.Threading.Timer(tcb, null, Timeout.Infinite, Timeout.Infinite);

            serialPortIsReady=false;
        }

        protected override void Dispose(bool disposing)
        {
            // components owns the serial port created in InitializeComponent, so disposing it also
            // disposes the port.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: it builds the controls and wires the version label click, the button
        /// Paint and Click handlers and the form Load handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.Label labelVersion;
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.comboBoxPorts = new System.Windows.Forms.ComboBox();
            this.comboBoxBaudRates = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label22 = new System.Windows.Forms.Label();
            this.buttonDownload = new System.Windows.Forms.Button();
            this.serialPort = new System.IO.Ports.SerialPort(this.components);
            this.label5 = new System.Windows.Forms.Label();
            this.progressBarDownload = new System.Windows.Forms.ProgressBar();
            labelVersion = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelVersion
            // 
            labelVersion.AutoSize = true;
            labelVersion.BackColor = System.Drawing.Color.LightBlue;
            labelVersion.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            labelVersion.ForeColor = System.Drawing.SystemColors.InfoText;
            labelVersion.Location = new System.Drawing.Point(705, 10);
            labelVersion.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            labelVersion.Name = "labelVersion";
            labelVersion.Size = new System.Drawing.Size(33, 20);
            labelVersion.TabIndex = 13;
            labelVersion.Text = "2.4";
            labelVersion.Click += new System.EventHandler(this.labelVersion_Click);
            // 
            // comboBoxPorts
            // 
            this.comboBoxPorts.BackColor = System.Drawing.Color.LightBlue;
            this.comboBoxPorts.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.comboBoxPorts.ForeColor = System.Drawing.Color.Black;
            this.comboBoxPorts.FormattingEnabled = true;
            this.comboBoxPorts.Location = new System.Drawing.Point(131, 7);
            this.comboBoxPorts.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.comboBoxPorts.MaxDropDownItems = 10;
            this.comboBoxPorts.Name = "comboBoxPorts";
            this.comboBoxPorts.Size = new System.Drawing.Size(125, 26);
            this.comboBoxPorts.TabIndex = 1;
            // 
            // comboBoxBaudRates
            // 
            this.comboBoxBaudRates.BackColor = System.Drawing.Color.LightBlue;
            this.comboBoxBaudRates.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.comboBoxBaudRates.ForeColor = System.Drawing.Color.Black;
            this.comboBoxBaudRates.FormattingEnabled = true;
            this.comboBoxBaudRates.Location = new System.Drawing.Point(408, 7);
            this.comboBoxBaudRates.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.comboBoxBaudRates.MaxDropDownItems = 2;
            this.comboBoxBaudRates.Name = "comboBoxBaudRates";
            this.comboBoxBaudRates.Size = new System.Drawing.Size(110, 26);
            this.comboBoxBaudRates.TabIndex = 11;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(30, 10);
            this.label1.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(89, 18);
            this.label1.TabIndex = 3;
            this.label1.Text = "COM Port:";
            // 
            // label22
            // 
            this.label22.AutoSize = true;
            this.label22.Location = new System.Drawing.Point(298, 10);
            this.label22.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.label22.Name = "label22";
            this.label22.Size = new System.Drawing.Size(91, 18);
            this.label22.TabIndex = 14;
            this.label22.Text = "Baud Rate:";
            // 
            // buttonDownload
            // 
            this.buttonDownload.BackColor = System.Drawing.Color.DarkGoldenrod;
            this.buttonDownload.FlatAppearance.BorderColor = System.Drawing.Color.Black;
            this.buttonDownload.FlatAppearance.BorderSize = 2;
            this.buttonDownload.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonDownload.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonDownload.ForeColor = System.Drawing.Color.Black;
            this.buttonDownload.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.buttonDownload.Location = new System.Drawing.Point(257, 118);
            this.buttonDownload.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.buttonDownload.Name = "buttonDownload";
            this.buttonDownload.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.buttonDownload.Size = new System.Drawing.Size(277, 64);
            this.buttonDownload.TabIndex = 17;
            this.buttonDownload.UseCompatibleTextRendering = true;
            this.buttonDownload.UseMnemonic = false;
            this.buttonDownload.UseVisualStyleBackColor = false;
            this.buttonDownload.Paint += new System.Windows.Forms.PaintEventHandler(this.buttonDownload_Paint);
            this.buttonDownload.Click += new System.EventHandler(this.buttonDownload_Click);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.ForeColor = System.Drawing.Color.White;
            this.label5.Location = new System.Drawing.Point(556, 10);
            this.label5.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(133, 18);
            this.label5.TabIndex = 12;
            this.label5.Text = "Monitor Version:";
            // 
            // progressBarDownload
            // 
            this.progressBarDownload.Location = new System.Drawing.Point(16, 58);
            this.progressBarDownload.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.progressBarDownload.Name = "progressBarDownload";
            this.progressBarDownload.Size = new System.Drawing.Size(766, 35);
            this.progressBarDownload.Step = 1024;
            this.progressBarDownload.TabIndex = 15;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.DimGray;
            this.ClientSize = new System.Drawing.Size(814, 232);
            this.Controls.Add(this.progressBarDownload);
            this.Controls.Add(labelVersion);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.buttonDownload);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label22);
            this.Controls.Add(this.comboBoxPorts);
            this.Controls.Add(this.comboBoxBaudRates);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = System.Drawing.Color.White;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.Text = "QuameRa Monitor Loader Ver 2.1 ";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #region Event Host

        /// <summary>
        /// This nested delegate hides System.EventHandler inside Form1, so the downloadEvent field
        /// and the event use this type, while the designer code names System.EventHandler in full.
        /// </summary>
        public delegate void EventHandler(object sender, EventArgs e);

        /// <summary>
        /// Custom accessors with MethodImplOptions.Synchronized lock on the form instance, so
        /// adding and removing handlers cannot interleave; Form1_Load subscribes DownloadHandler
        /// here once.
        /// </summary>
        public event EventHandler DownloadEventHandler
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                downloadEvent += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                downloadEvent -= value;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Serial port errors are received here and ignored
        /// </summary>
        /// <param name="sender">The object sending the event</param>
        /// <param name="e">The error receive event</param>
        private void ErrorReceivedHandler(object sender, SerialErrorReceivedEventArgs e)
        {
        }

        /// <summary>
        /// Redirect receive data naming to make easier for me to remember what it's for and to
        /// use a private version of the receive routine here
        /// </summary>
        /// <param name="sender">Object that fired the event</param>
        /// <param name="e">The serial receive data event</param>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {

            // queue this thing
            try
            {
                // DataReceived is raised on a secondary thread, so any exception from the state
                // machine is caught here and written to the console instead of escaping that
                // thread.
                DataHandleRx(sender, e);
            }
            catch (Exception ex)
            {
                Console.WriteLine("*****" + ex);
            }

        }
        /// <summary>
        /// State machine index for the update sequence, from 0 to 10; the click handler resets it
        /// to 0.
        /// </summary>
        int rxState = 0;
        /// <summary>
        /// Count of "TSS_MON" matches in state 0; it is reset whenever state 0 advances and at each
        /// click.
        /// </summary>
        int tssMonCount = 0;
        /// <summary>
        /// Runs on the serial event thread. It first reads the waiting bytes into ba, then appends
        /// them to arrayQueue. It next checks, in order: the "PC TEST" reset banner, any pending
        /// button pair, resynchronisation to 0xFC from state 7 on, and a triple 0xFF discard. Only
        /// after those checks does it dispatch on rxState. Every prompt search scans the whole
        /// accumulated buffer, so text split across several events still matches once it is
        /// complete.
        /// </summary>
        private void DataHandleRx(object sender, SerialDataReceivedEventArgs e)
        {
            // While the port is being reopened, events are ignored; bytes left in the driver
            // buffer are read on the next event after the flag is set again.
            if (!serialPortIsReady)
            {
                return;
            }
            SerialPort sp = (SerialPort)sender;
            // ba grows one byte per read, so its length equals the number of bytes actually read.
            byte[] ba = new byte[0];
            byte[] endChars = { 0xFF, 0xFF, 0xFF };

            // The initial 50 ms is always replaced before Sleep uses the value.
            int baudRetryTimeOut = 50;

            if (arrayQueue.Length == 0)
            {
                Array.Resize(ref arrayQueue, 0);
            }

            try
            {
                // The bound is fixed at the count waiting on entry; the inner check stops early if
                // fewer bytes remain than that count.
                for (int i = sp.BytesToRead; i > 0; i--)
                {
                    Array.Resize(ref ba, ba.Length + 1);

                    try
                    {
                        if (sp.BytesToRead > 0)
                            ba[ba.Length - 1] = (byte)sp.ReadByte();
                        else
                            break;
                    }
                    catch (IOException ex)
                    {
                        // A read failure drops everything accumulated and marks the port not
                        // ready, so later events are ignored until a successful open sets the flag
                        // again.
                        serialPortIsReady = false;
                        Array.Resize(ref arrayQueue, 0);
                        MyMessageBox.ShowBox(ex.Message, "Port Error");
                        return;
                    }
                }
            }
            catch(InvalidOperationException ex)
            {
                // BytesToRead throws InvalidOperationException when the port is closed; the queue
                // is dropped and readiness cleared the same way as for a read error.
                serialPortIsReady = false;
                Array.Resize(ref arrayQueue, 0);
                Console.WriteLine("*****" + ex);
                return;
            }
            // Append the new batch to the end of the accumulator.
            int cur = arrayQueue.Length;
            Array.Resize(ref arrayQueue, cur + ba.Length);
            Array.Copy(ba, 0, arrayQueue, cur, ba.Length);

            // first check for loader reset
            if (search(arrayQueue, GetBytes("PC TEST")) >= 0)
            {
                try
                {
                    serialPort.Write("U");
                }
                catch (IOException ex)
                {
                    Console.WriteLine("*****" + ex); 
                }
                Array.Resize(ref arrayQueue, 0);
                return;
            }

            // now check for any cr/lf to press
            if (button[0] != 0)
            {
                byte eChar = 0xFC;
                int i = 0;
                int q = arrayQueue.Length;
                for (i = 0; i < q; i++)
                {
                    if (arrayQueue[i] == eChar)
                    {
                        serialPort.Write(button, 0, 2);
                        if (button[0] == 0x20 || button[0] == 0x04)
                        {
                            baudRetryTimeOut = 700;
                        }
                        else
                        {
                            baudRetryTimeOut = 200;
                        }

                        // The sleep blocks the receive thread, so the device's reply collects in
                        // the driver buffer and is read by a later event.
                        System.Threading.Thread.Sleep(baudRetryTimeOut);
                        button[0] = 0x00;
                        break;
                    }
                }
            }

            // From state 7 on, everything before the first 0xFC is discarded. For example, a
            // 50-byte buffer with 0xFC at index 10 keeps the 40 bytes starting at that 0xFC. A
            // buffer with no 0xFC is dropped entirely, and fewer than 34 remaining bytes means
            // waiting for more data.
            if (rxState >= 7)
            {
                byte eChar = 0xFC;
                int i = 0;
                int q = arrayQueue.Length;
                for (i = 0; i < q; i++)
                {
                    if (arrayQueue[i] == eChar)
                    {
                        byte[] bb = new byte[0];
                        int sz = arrayQueue.Length - i;
                        Array.Resize(ref bb, sz);



                        Array.Copy(arrayQueue, i, bb, 0, sz);

                        Array.Resize(ref arrayQueue, sz);

                        Array.Copy(bb, 0, arrayQueue, 0, sz);
                        break;
                    }
                }
                // The loop ran to the end without finding 0xFC, so nothing usable is buffered.
                if (i >= q)
                {
                    Array.Resize(ref arrayQueue, 0);
                    return;
                }

                if (arrayQueue.Length < 34)
                {
                    return;
                }

            }

            // Three consecutive 0xFF bytes anywhere in the buffer throw it away before the state
            // switch sees it.
            if (search(arrayQueue, endChars) >= 0)
            {
                Array.Resize(ref arrayQueue, 0);
                return;
            }
            byte[] needle;

            switch (rxState)
            {
                // Waits for the monitor prompt, which the CR from SerialPortSendCR is meant to
                // provoke. The length test matches the seven-byte needle.
                case 0:
                    needle = GetBytes("TSS_MON");
                    if (arrayQueue.Length >= 7 && search(arrayQueue, needle) >= 0)
                    {
                        // A rate other than the two listed is replaced by the rate saved at click
                        // time, with the port closed and reopened around the change.
                        if (sp.BaudRate != 38400 && sp.BaudRate != 9600)
                        {
                            serialPortIsReady = false;
                            PortClose(sp);

                            sp.BaudRate = baud;
                            sp.Write("\n\n\n");
                            System.Threading.Thread.Sleep(50);
                            sp.Open();
                            System.Threading.Thread.Sleep(200);
                            serialPortIsReady = true;
                        }

                        // Clear the prompt, send three newlines to provoke a second prompt, and
                        // advance to state 1 on the first match, since tssMonCount starts at 0.
                        Array.Resize(ref arrayQueue, 0);
                        sp.Write("\n\n\n");

                        if (++tssMonCount >= 1)
                        {
                            tssMonCount = 0;
                            rxState++;
                        }
                    }
                    else
                    {
                      
                        // Without the prompt, a closed port is reopened at the rate currently
                        // selected in the combo box.
                        if (serialPort.IsOpen == false)
                        {
                            Array.Resize(ref arrayQueue, 0);
                            serialPortIsReady = false;
                            
                            sp.BaudRate = Convert.ToInt32(comboBoxBaudRates.SelectedItem);
                            System.Threading.Thread.Sleep(50);
                            sp.Open();
                            System.Threading.Thread.Sleep(200);
                            tcb = SerialPortSendCR;
                        }
                    }
                  
                    break;
                // The second prompt answers the newlines; after 200 ms "L" is sent, and the device
                // is then expected to announce YMODEM-G.
                case 1:
                    needle = GetBytes("TSS_MON");
                    if (search(arrayQueue, needle) >= 0)
                    {
                        System.Threading.Thread.Sleep(200);
                        sp.Write("L");
                        Array.Resize(ref arrayQueue, 0);
                        rxState++;

                    }
                    break;

                // Consumes the transfer banner; the following "G" is handled in state 3.
                case 2:
                    needle = GetBytes("YMODEM-G");
                    if (search(arrayQueue, needle) >= 0)
                    {
                        Array.Resize(ref arrayQueue, 0);
                        rxState++;
                    }

                    break;


                // Any 'G' byte in the batch counts, including one inside longer text. The name
                // "MonitorLoader" is sent in reply, and the buffer is cleared whether or not it
                // matched.
                case 3:
                    needle = GetBytes("G");
                    if (search(arrayQueue, needle) >= 0)
                    {
                      

                        serialPort.Write("MonitorLoader");
                        rxState++;

                    }
                    Array.Resize(ref arrayQueue, 0);
                    break;

                // The next 'G' starts the transfer. Raising the event runs DownloadHandler
                // synchronously on this thread, so the whole file is sent before this case
                // returns.
                case 4:
                    needle = GetBytes("G");
                    if (search(arrayQueue, needle) >= 0)
                    {




                        if (downloadEvent != null)
                        {

                            buttonDownload.Invoke(this.StartButtonCaptionDelegate, new object[] { "Updating Loader..." });
                            downloadEvent(this, EventArgs.Empty);

                             


                        }
                        rxState++;
                    }
                    Array.Resize(ref arrayQueue, 0);
                    break;

                // The first batch after the transfer only advances the state.
                case 5:
                    // transfer done, wait for monitor
                    rxState++;
                    break;

                // After a two-second pause the port is closed and reopened at 9600 baud unless it
                // already runs at that rate. Open failures show a message and leave rxState at 6,
                // so the next event retries.
                case 6:
                    // wait for tss_mon response
                   
                    if (sp.BaudRate != 9600)
                    {
                        // give it a couple seconds
                         System.Threading.Thread.Sleep(2000);

                        try
                        {
                            sp.Close();
                        }
                        catch (IOException ex)
                        {
                            MyMessageBox.ShowBox(ex.Message, "Port Error");
                            Array.Resize(ref arrayQueue, 0);
                            return;
                        }
                        sp.BaudRate = 9600;
                        System.Threading.Thread.Sleep(100);

                        try
                        {
                            Array.Resize(ref arrayQueue, 0);
                            sp.Open();
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            MyMessageBox.ShowBox(ex.Message, "Port Error");
                            Array.Resize(ref arrayQueue, 0);
                            return;
                        }
                        catch (InvalidOperationException ex)
                        {
                            MyMessageBox.ShowBox(ex.Message, "Port Error");
                            Array.Resize(ref arrayQueue, 0);
                            return;
                        }

                        Array.Resize(ref arrayQueue, 0);
                    }
                    buttonDownload.Invoke(this.StartButtonCaptionDelegate, new object[] { "Updating Monitor..." });
                    rxState++;
                    break;

                // Menu navigation. The monitor banner with a version or serial line queues
                // 0x02/0xFD. A "TECH SETUP" screen listing " 13 " queues 0x08/0xF7 and advances to
                // state 8, and one without it queues 0x20/0xDF. Text showing neither prompt queues
                // 0x02/0xFD. The pair goes out on the next 0xFC.
                case 7:
                    
                    if (search(arrayQueue, GetBytes("TSS_MON")) >= 0)
                    {
                        if (search(arrayQueue, GetBytes("MonLoad Ver")) >= 0 || search(arrayQueue, GetBytes("S/N #")) >= 0)
                        {
                            // escape to TECH SETUP menu
                            button[0] = 0x02;
                            button[1] = 0xFD;
                            Array.Resize(ref arrayQueue, 0);
                            break;

                        }
                    }
                    if (search(arrayQueue, GetBytes("TECH SETUP")) >= 0 && search(arrayQueue, GetBytes(" Code  ")) >= 0)
                    {
                        if (search(arrayQueue, GetBytes(" 13 ")) >= 0)
                        {
                            // prepare to load lock bits
                            button[0] = 0x08;
                            button[1] = 0xF7;
                            Array.Resize(ref arrayQueue, 0);
                            rxState++;
                            break;
                        }
                        else
                        {
                            button[0] = 0x20;
                            button[1] = 0xDF;
                            Array.Resize(ref arrayQueue, 0);
                        }

                    }
                    else
                    {
                        if (search(arrayQueue, GetBytes("TSS_MON")) < 0 && search(arrayQueue, GetBytes("TECH SETUP")) < 0)
                        {
                            button[0] = 0x02;
                            button[1] = 0xFD;
                        }
                    }
                    Array.Resize(ref arrayQueue, 0);
                    rxState = 7;
                    break;

                // A "TECH SETUP" code screen queues 0x04/0xFB and advances to state 9; any other
                // text is dropped while waiting.
                case 8:
                    if (search(arrayQueue, GetBytes("TECH SETUP")) >= 0 && search(arrayQueue, GetBytes(" Code  ")) >= 0)
                    {
                        button[0] = 0x04;
                        button[1] = 0xFB;
                        Array.Resize(ref arrayQueue, 0);
                        rxState++;
                        break;
                    }
                    Array.Resize(ref arrayQueue, 0);
                    break;

                // On "SET TEST" with "RUN NOW", 0x08/0xF7 is queued and the state advances to 10.
                // With "cancel" instead, 0x20/0xDF is queued and the state stays 9. Anything else
                // queues 0x02/0xFD and falls back to state 7 to navigate again.
                case 9:
                    if (search(arrayQueue, GetBytes("SET TEST")) >= 0)
                    {
                        if (search(arrayQueue, GetBytes("RUN NOW")) >= 0 || search(arrayQueue, GetBytes("cancel")) >= 0 || search(arrayQueue, endChars) >= 0)
                        {
                            if (search(arrayQueue, GetBytes("RUN NOW")) >= 0)
                            {
                                button[0] = 0x08;
                                button[1] = 0xF7;
                                Array.Resize(ref arrayQueue, 0);
                                rxState++;
                                break;
                            }
                            else
                            {
                                button[0] = 0x20;
                                button[1] = 0xDF;
                                Array.Resize(ref arrayQueue, 0);
                                break;
                            }
                        }
                    }

                    button[0] = 0x02;
                    button[1] = 0xFD;
                    rxState = 7;
                    Array.Resize(ref arrayQueue, 0);
                    break;

                // The buffer is not cleared on a miss, so banner text can build up across events.
                // When the monitor banner with a version or serial line appears, the user is told
                // the load completed and the application exits.
                case 10:
                    if (search(arrayQueue, GetBytes("TSS_MON")) >= 0)
                    {
                        if (search(arrayQueue, GetBytes("MonLoad Ver ")) >= 0 || search(arrayQueue, GetBytes("S/N #")) >= 0)
                        {
                            Array.Resize(ref arrayQueue, 0);
                            buttonDownload.Invoke(this.StartButtonCaptionDelegate, new object[] { "Done" });
                            MyMessageBox.ShowBox("Monitor Load Completed!!!");
                            SerialPortInitTimer.Dispose();
                            Application.Exit();
                        }
                    }
                    break;
                case 11:
                    break;
            }
        }


        /// <summary>
        /// Returns the index of the first occurrence of needle, or -1. With a haystack shorter than
        /// the needle the loop never runs, and an empty needle matches at index 0.
        /// </summary>
        static int search(byte[] haystack, byte[] needle)
        {
            for (int i = 0; i <= haystack.Length - needle.Length; i++)
            {
                if (match(haystack, needle, i))
                {
                    return i; 
                }
            }
            return -1; 
        }
              
        /// <summary>
        /// The bounds test keeps haystack[i + start] inside the array when match is called with a
        /// start near the end.
        /// </summary>
        static bool match(byte[] haystack, byte[] needle, int start)
        {
            if (needle.Length + start > haystack.Length)
            {
                return false;
            }
            else
            {
                for (int i = 0; i < needle.Length; i++)
                {
                    if (needle[i] != haystack[i + start])
                    {
                        return false; 
                    }
                }
                return true; 
            }
        }

        /// <summary>
        /// ASCII encoding, so each character of the ASCII prompt literals used here becomes exactly
        /// one byte.
        /// </summary>
        private static byte[] GetBytes(string str)
        {
            ASCIIEncoding enc = new ASCIIEncoding();

            return enc.GetBytes(str);
        }

        /// <summary>
        /// Reinterprets each pair of bytes as one UTF-16 char in machine byte order, so it does not
        /// undo GetBytes.
        /// </summary>
        private static string GetString(byte[] bytes)
        {
            char[] chars = new char[bytes.Length / sizeof(char)];
            System.Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
            return new string(chars);
        }


        #endregion

        #region Button handlers

        /// <summary>
        /// Use the default serial port name and baud rate for a convenient place from which to start
        /// program selection and other options
        /// </summary>
        /// <param name="sender">The object sending the event</param>
        /// <param name="e">The load event from an inline box</param>
        private void Form1_Load(object sender, EventArgs e)
        {
            // Lists the ports present when the form loads; ports added later appear only after a
            // restart.
            string[] ports = SerialPort.GetPortNames();
            foreach (string s in ports)
            {
                comboBoxPorts.Items.Add(s);
            }


            foreach (string br in baudRateList)
            {
                comboBoxBaudRates.Items.Add(br);
            }

            // The receive and error handlers are attached here once; OpenSerialPort removes and
            // re-adds them, so the net subscription stays single.
            serialPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(DataReceivedHandler);
            DownloadEventHandler += DownloadHandler;
            serialPort.ErrorReceived += new SerialErrorReceivedEventHandler(ErrorReceivedHandler);


            // CreateSubKey opens the per-user key or creates it, so the reads below work on first
            // run with null values.
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Ixvitra\MonitorLoader24");

            string name = (string)key.GetValue("Port");
            if (name != null)
                comboBoxPorts.SelectedItem = name;
            name = (string)key.GetValue("Baud");
            // With no saved rate, 38400 is preselected.
            if (name != null)
                comboBoxBaudRates.SelectedItem = name;
            else
                comboBoxBaudRates.SelectedItem = "38400";

            key.Close();

            // Sets the first caption through the same delegate the serial thread uses later.
            buttonDownload.Invoke(this.StartButtonCaptionDelegate, new object[] { "Start Monitor Update" });



        }
         
        /// <summary>
        /// Handles pressing the download button.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void buttonDownload_Click(object sender, EventArgs e)
        {
           // Resets the bar, validates and saves the port and rate, and resets the state machine.
           // It then closes the port, calls SerialPortFixer on the port name, sets the rate and
           // name, and reopens the port. Finally it locks the button and starts the fallback
           // timer.
           progressBarDownload.Value = 0;


            // Session value saves
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Ixvitra\MonitorLoader24");
            if(comboBoxPorts.Text == "")
            {
           
                MyMessageBox.ShowBox("Please Select a valid COM Port");
                return;
        
            }
            key.SetValue("Port", comboBoxPorts.Text);
            
            
            // Convert.ToInt32 of a null SelectedItem gives 0, so baud becomes 0 when no rate is
            // chosen; the Text check below then returns.
            baud = Convert.ToInt32(comboBoxBaudRates.SelectedItem);
   

            if(comboBoxBaudRates.Text == "")
            {
                MyMessageBox.ShowBox("Please Select a valid Baud Rate");
                return;
            }
            key.SetValue("Baud", comboBoxBaudRates.SelectedItem);
            
            key.Close();


            // Clearing the queue and state before reopening keeps bytes from an earlier attempt
            // out of the new run.
            Array.Resize(ref arrayQueue, 0);
            rxState = 0;


            try
            {
                // Closing releases the port before SerialPortFixer is called with its name;
                // closing an already closed port does nothing.
                serialPort.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("*****" + ex);
                MyMessageBox.ShowBox("Comm Port Error: " + ex);
                return;
            }
            System.Threading.Thread.Sleep(100);
            
            try
            {
                // Any exception from this call aborts the click before the port is reopened.
                SerialPortTester.SerialPortFixer.Execute(comboBoxPorts.Text);
            }

            catch (Exception ex)
            {
                MyMessageBox.ShowBox("Comm Port Error: " + ex);
                return;
            }



            serialPort.BaudRate = Convert.ToInt32(comboBoxBaudRates.SelectedItem);
            
            
            serialPort.PortName = comboBoxPorts.Text;
            System.Threading.Thread.Sleep(100);

            // OpenSerialPort has already shown the reason for a failure.
            if (OpenSerialPort() == false)
            {
                return;
            }
            
            buttonDownload.Enabled = false;
            buttonDownload.Text = "Waiting for ACU...";
            buttonDownload.ForeColor = System.Drawing.Color.White;
            buttonDownload.BackColor = System.Drawing.Color.DodgerBlue;
            rxState = 0;
            tssMonCount = 0;

            // 700000 + 140000 ms gives 840000 ms, so the button is re-enabled 14 minutes after the
            // click if nothing else enables it first.
            aTimer = new System.Timers.Timer(700000 + 140000);
            aTimer.Elapsed += OnTimedEvent;
            aTimer.AutoReset = false;
            aTimer.Enabled = true;  
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the button is enabled
        /// through Invoke on the UI thread.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            buttonDownload.Invoke(this.ControlEnableDelegate, new object[] { true });

        }


        /// <summary>
        /// Returns true once the port is open and marked ready. An already open port has its driver
        /// buffers and arrayQueue emptied instead of being reopened. On success the CR timer is
        /// armed.
        /// </summary>
        private bool OpenSerialPort()
        {
            serialPortIsReady = false;
         
            try
            {
                if (serialPort.IsOpen)
                {
                    serialPort.DiscardInBuffer();
                    serialPort.DiscardOutBuffer();
                    Array.Resize(ref arrayQueue, 0);
                }
                if (!serialPort.IsOpen)
                {
                    // put back the handlers that an earlier failed open took off, once only
                    serialPort.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(DataReceivedHandler);
                    // Removing before adding leaves exactly one subscription, even after the
                    // IOException path below detached the handlers.
                    serialPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(DataReceivedHandler);
                    serialPort.ErrorReceived -= new SerialErrorReceivedEventHandler(ErrorReceivedHandler);
                    serialPort.ErrorReceived += new SerialErrorReceivedEventHandler(ErrorReceivedHandler);
                    serialPort.Open();
                     
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                MyMessageBox.ShowBox(ex.Message, "Port Open Error: Unauthorized");
                return false;
            }
            catch (InvalidOperationException ex)
            {
                MyMessageBox.ShowBox(ex.Message, "Port Open Error: Invalid Operation");
                return false;
            }
            catch (IOException ex)
            {
                MyMessageBox.ShowBox(ex.Message, "Port Open Error: (Unknown Error) " + ex);

                // After an I/O failure the handlers are detached; the next successful open re-adds
                // them.
                serialPort.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(DataReceivedHandler);
                serialPort.ErrorReceived -= new SerialErrorReceivedEventHandler(ErrorReceivedHandler);
                return false;
            }

            serialPortIsReady = true;
         
            // The first CR goes out 5 s after opening; the callback then stops the timer, so it
            // runs once per open despite the 2500 ms period.
            SerialPortInitTimer.Change(5000, 2500);
            return true;
        }

        /// <summary>
        /// The parameter hides the field of the same name, so the port passed in is the one closed.
        /// Buffers and arrayQueue are emptied before closing, and failures only show a message.
        /// </summary>
        private void PortClose(SerialPort serialPort)
        {

            if (serialPort.IsOpen)
            {
                try
                {
                    serialPort.DiscardInBuffer();
                    serialPort.DiscardOutBuffer();
                   
                    Array.Resize(ref arrayQueue, 0);
                    serialPort.Close();
                }
                catch (Exception ex)
                {
                    MyMessageBox.ShowBox(ex.Message, "Port Close Error: " + ex);
                }

            }
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Send a <CR> to serial port.  This is used to determine if there is a monitor loaded.  If there is then it will
        /// respond with TSS_MON>.
        /// This gets called by the SerialPortInitTimer.
        /// </summary>
        /// <param name="rxStateInfo">An object containing information to be used by this timer.</param>
        public void SerialPortSendCR(Object rxStateInfo)
        {
            // Runs on a thread-pool thread and writes only in state 0, so once the state machine
            // has moved on, a late timer tick sends nothing.
            if ((rxState == 0 && serialPort.IsOpen) && serialPortIsReady)
            {
                try
                {
                    serialPort.Write("\r");
                }
                catch (IOException ex)
                {
                    Console.WriteLine("*****" + ex);
                }
            }

            // Stops further ticks whether or not the write happened.
            SerialPortInitTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Sends the monitor loader image that ships beside the program in 1024-byte blocks:
        /// STX, sequence number, its complement, the data (the last block padded with zeros), 0xAA 0x55; EOT after the last.
        /// Raised through DownloadEventHandler once the device answers "G" to the name "MonitorLoader".
        /// </summary>
        public void DownloadHandler(object sender, EventArgs e)
        {
            FileStream dwld;
            try
            {
                // The file name is fixed and resolved against the program's base directory; a
                // missing file ends the handler with a message and no bytes sent.
                dwld = new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MonitorLoader.hex"), FileMode.Open, FileAccess.Read);
            }
            catch (Exception ex)
            {
                MyMessageBox.ShowBox(ex.Message, "File Error");
                return;
            }

            byte[] Buffer2 = new byte[1024];
            byte[] xmdmOut = new byte[3];
            byte[] xmdmEnd = { 0xAA, 0x55 };
            // SNo is a byte, so after block 255 the next number wraps to 0 under the default
            // unchecked arithmetic.
            byte SNo = 0x01;		//	YMODEM Block Seq. No. Start at 1

            try
            {
                using (dwld)
                {
                    BinaryReader reader = new BinaryReader(dwld);

                    progressBarDownload.Invoke(this.SetProgressDelegate, 0);
                    // The range is the file length in bytes, matching the 1024-byte Step per
                    // block.
                    progressBarDownload.Invoke(this.SetProgressRangeDelegate, dwld.Length);
                    lineCount = 0;

                    // For example, a 2500-byte file sends blocks 1, 2 and 3. The last block
                    // carries 452 data bytes and 572 zero bytes. That gives 3 × 1029 = 3087 framed
                    // bytes, followed by the single 0x04 byte.
                    while (dwld.Position < dwld.Length)
                    {
                        //Block header: STX, sequence number, complement of sequence number
                        xmdmOut[0] = 0x02;
                        xmdmOut[1] = SNo;
                        // Complement of the sequence number, so block 0x01 carries 0xFE.
                        xmdmOut[2] = (byte)~SNo;

                        byte[] Buffer = reader.ReadBytes(1024);
                        lineCount += Buffer.Count(b => b == 'S');

                        serialPort.Write(xmdmOut, 0, 3);
                        // Zeroing the reused buffer first makes the short final block padded with
                        // zeros rather than leftovers from the previous block.
                        Array.Clear(Buffer2, 0, 1024);
                        Array.Copy(Buffer, Buffer2, Buffer.Length);
                        serialPort.Write(Buffer2, 0, 1024);
                        serialPort.Write(xmdmEnd, 0, 2);

                        // ProgressStep ignores the position and advances by the bar's Step.
                        progressBarDownload.Invoke(this.ProgressStepDelegate, dwld.Position);
                        SNo++;
                    }

                    //End of transmission
                    serialPort.Write(new byte[] { 0x04 }, 0, 1);
                }
                // Re-enables and recolours the button after the whole file and EOT have been
                // written.
                buttonDownload.Invoke(this.ControlEnableDelegate, new object[] { true });
            }
            catch (Exception ex)
            {
                MyMessageBox.ShowBox("Error: Could not read file from disk. Original error: " + ex.Message);
            }
        }
        #endregion

        #region Events to modify Controls
        /// <summary>
        /// Called to enable or disable the start button.
        /// </summary>
        /// <param name="bValue">true - enable the Run/Cancel button, false - disable it</param>
        public delegate void ControlEnablePtr(Boolean bValue);
        public delegate void ConsoleWritePtr(string newText);
        /// <summary>
        /// Enabled is shown red and disabled blue; it is called through ControlEnableDelegate from
        /// timer and download threads.
        /// </summary>
        void SetButtonState(Boolean bValue)
        {
            buttonDownload.Enabled = bValue;
            if (bValue)
            {
                buttonDownload.BackColor = System.Drawing.Color.Red; 
            }
            else
            {
                buttonDownload.BackColor = System.Drawing.Color.Blue;
            }
        }

        private void buttonDownload_Paint(object sender, PaintEventArgs e)
        {
            // Outlines a rectangle in the button's own back colour; the pen is disposed after
            // drawing.
            Button btn = (Button)sender;
            Pen p = new Pen(btn.BackColor);
            e.Graphics.DrawRectangle(p, new Rectangle(this.Location, this.Size));
            p.Dispose();

        }

        private void labelVersion_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Callback function called from the program loader thread by passing a delegate to perform a progressBar
        /// step to indicate progress
        /// </summary>
        /// <param name="location">current location in file (i.e., just passed)</param>

        public delegate void ProgressStepPtr(Int64 location);
        public ProgressStepPtr ProgressStepDelegate;
        /// <summary>
        /// Each call adds the bar's Step of 1024, so the bar tracks blocks sent rather than the
        /// exact file position.
        /// </summary>
        void ProgressStep(Int64 location)
        {
            progressBarDownload.PerformStep();
        }
        /// <summary>
        /// Callback function called from the program loader thread by passing a delegate to set the position of the progressBar
        /// to indicate progress
        /// </summary>
        /// <param name="position">position in file in pixels</param>
        public delegate void SetProgressPtr(int position);
        public SetProgressPtr SetProgressDelegate;
        void SetProgress(int value)
        {
            // ProgressBar throws if the value lies outside Minimum to Maximum; it is called with 0
            // before the range is set.
            progressBarDownload.Value = value;
        }

        /// <summary>
        /// Callback function called from the program loader thread by passing a delegate to set the maximum width of the progressBar
        /// </summary>
        /// <param name="width">The value to set the progressBar to - 0 = no bar width, progressBar.width = full progressBar</param>
        public delegate void SetProgressRangePtr(Int64 width);
        public SetProgressRangePtr SetProgressRangeDelegate;
        void SetProgressRange(Int64 width)
        {
            // The file length is cast to int, which holds for files under 2 GB.
            progressBarDownload.Maximum = (int)width;
        }



        /// <summary>
        /// Alternates ForeColor between White and Info on each call, so every caption change also
        /// changes a colour and forces a repaint.
        /// </summary>
        public void SetStartButtonText(String caption)
        {
            buttonDownload.Text = caption;
            // Just repaint the button
            if(buttonDownload.ForeColor == System.Drawing.Color.White)
                buttonDownload.ForeColor = System.Drawing.SystemColors.Info;
            else
                buttonDownload.ForeColor = System.Drawing.Color.White;


        }
        // This delegate enables asynchronous calls for setting 
        // the text property on the start button.
        public delegate void StartButtonCaptionPtr(string text);
        public StartButtonCaptionPtr StartButtonCaptionDelegate;
    }
#endregion
}
