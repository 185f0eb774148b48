/*
 * Drives the monitor loader's Form1 through Window against a Device in handheld mode, with its
 * port and baud rate set beforehand in the registry under Key. The tests check the lists and saved
 * values read at startup, the warnings for an empty port or baud rate and for a port that cannot
 * open, the safety timer, and one full update in which the button caption steps through each phase
 * while the loader file reaches the device. The program's message boxes have empty captions, so
 * every answer starts with ': '.
 */
extern alias MonitorLoader;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Form1 = MonitorLoader::Download_Utility.Form1;

namespace QuameRa.Tests
{
    public class MonitorLoaderTests
    {
        /// <summary>
        /// Registry subkey holding this program's Port and Baud.
        /// </summary>
        const string Key = "MonitorLoader24";

        [Fact]
        public void StartListsPortsAndBaudRatesAndReadsBackPortAndBaudOr38400()
        {
            using (new Device("handheld"))
            {
                // A null baud deletes the saved value, and the form then shows 38400.
                foreach (string baud in new[] { "9600", null })
                {
                    Harness.Settings(Key, "Port", Device.Port, "Baud", baud);
                    using (Window window = new Window(typeof(Form1)))
                    {
                        Assert.Contains(Device.Port, window.On(() => window.Get<ComboBox>("comboBoxPorts").Items.Cast<string>().ToArray()));
                        Assert.Equal(new[] { "9600", "38400" }, window.On(() => window.Get<ComboBox>("comboBoxBaudRates").Items.Cast<string>().ToArray()));
                        // The button is expected to start with the caption Start Monitor Update.
                        Assert.Equal(new[] { Device.Port, baud ?? "38400", "Start Monitor Update" }, window.On(() => new[] {
                            window.Get<ComboBox>("comboBoxPorts").Text, window.Get<ComboBox>("comboBoxBaudRates").Text,
                            window.Get<Button>("buttonDownload").Text }));
                    }
                }
            }
        }

        [Fact]
        public void ChecksWarnOfAnEmptyPortOrBaudRateAndReportAPortThatCannotOpen()
        {
            // No Device is started here, so every port tried fails to open.
            Harness.Settings(Key, "Port", Device.Port, "Baud", null);
            using (Window window = new Window(typeof(Form1)))
            {
                window.Set("comboBoxPorts", "");
                window.Click("buttonDownload");
                Assert.Equal(": Please Select a valid COM Port", window.Answer());

                // A port name that is not listed still passes the empty check, so the baud warning
                // is the next one reached.
                window.Set("comboBoxPorts", "/dev/ttyUSB-none");
                window.Set("comboBoxBaudRates", "");
                window.Click("buttonDownload");
                Assert.Equal(": Please Select a valid Baud Rate", window.Answer());

                // Selects the listed item directly rather than typing; with both entries filled,
                // the open fails and the button is enabled again afterwards.
                window.On(() => window.Get<ComboBox>("comboBoxBaudRates").SelectedItem = "38400");
                window.Click("buttonDownload");
                Assert.StartsWith(": Comm Port Error: ", window.Answer());
                Assert.True(window.On(() => window.Get<Button>("buttonDownload").Enabled));
            }
        }

        [Fact]
        public void ButtonComesBackAfterTheSafetyTimer()
        {
            // The handheld device starts before the window so its port exists when the form opens;
            // the click must keep the button disabled until the shortened timer fires.
            Harness.Settings(Key, "Port", Device.Port, "Baud", null);
            using (new Device("handheld"))
            using (Window window = new Window(typeof(Form1)))
            {
                window.Click("buttonDownload");
                Harness.Until(() => !window.On(() => window.Get<Button>("buttonDownload").Enabled), 5000);
                window.PassSafetyTimer();
                Harness.Until(() => window.On(() => window.Get<Button>("buttonDownload").Enabled), 5000);
            }
        }

        [Fact]
        public void MonitorUpdateSendsTheLoaderAndStepsTheHandheldToTheNewMonitor()
        {
            Harness.Settings(Key, "Port", Device.Port, "Baud", null);
            using (Device device = new Device("handheld"))
            using (Window window = new Window(typeof(Form1)))
            {
                // Captions are collected in order of first appearance: seen runs once straight
                // away, then every 50 ms from a Windows Forms timer created on the UI thread, and
                // once more while the completion box is open.
                List<string> captions = new List<string>();
                Action seen = () => { string c = window.Get<Button>("buttonDownload").Text; if (!captions.Contains(c)) captions.Add(c); };
                window.On(() => { seen(); Timer watch = new Timer { Interval = 50 }; watch.Tick += (s, e) => seen(); watch.Start(); return 0; });
                // an earlier try on a port that failed to open with an I/O error
                object port = window.Get<object>("serialPort");
                // The serial port object is reached by reflection and pointed at a missing path;
                // the private OpenSerialPort is then posted to the UI thread, so its error box can
                // be answered from here.
                port.GetType().GetProperty("PortName").SetValue(port, "/dev/ttyUSB-none");
                window.Form.BeginInvoke((Action)(() => window.Form.GetType().GetMethod("OpenSerialPort", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window.Form, null)));
                Assert.StartsWith("Port Open Error: (Unknown Error) ", window.Answer());
                window.Click("buttonDownload");
                // The final seen call catches the caption shown while the completion box is open.
                Assert.Equal(": Monitor Load Completed!!!", window.Answer(() => window.On(() => { seen(); return 0; })));
                Assert.True(window.Exited(5000));
                // Five distinct captions in this order, since seen adds each one only once.
                Assert.Equal(new[] { "Start Monitor Update", "Waiting for ACU...", "Updating Loader...", "Updating Monitor...", "Done" }, captions);
                device.AssertDone();
                // The device stores the upload as MonitorLoader, which must match the
                // MonitorLoader.hex file in the test binaries' directory.
                Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MonitorLoader.hex")),
                    device.Received("MonitorLoader"));
            }
        }
    }
}
