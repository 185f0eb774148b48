/*
 * Drives the download utility's Form1 as a user would, through Window, against a Device running
 * one mode on the pseudo-terminal at Device.Port. Each test first writes the program's saved
 * settings through Start, so the form's startup reads them back. The checks then read controls on
 * the UI thread with On, answer message boxes and file dialogs in the order the program opens
 * them, and compare what the device received with the image file sent. Tests that need a listed
 * port start a Device before the window.
 */
extern alias DownloadUtility;

using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using Form1 = DownloadUtility::Download_Utility.Form1;

namespace QuameRa.Tests
{
    public class DownloadUtilityTests
    {
        /// <summary>
        /// Registry subkey the program keeps its settings under; Start writes it and Harness.Saved
        /// reads it back.
        /// </summary>
        const string Key = "DownloadUtility";

        /// <summary>
        /// Settings are written before the window starts, since Window returns only after the form
        /// has been shown, by which time it has read them; Port is always the Device path, whether
        /// or not a device is running.
        /// </summary>
        static Window Start(string antennaType, string baud, string fileName)
        {
            Harness.Settings(Key, "Port", Device.Port, "Baud", baud, "AntennaType", antennaType, "FileName", fileName);
            return new Window(typeof(Form1));
        }

        [Fact]
        public void StartListsPortsBaudRatesAntennaTypesAndReadsBackTheSavedSettings()
        {
            using (new Device("cotp"))
            using (Window window = Start("MPT", "38400", "/tmp/app.s19"))
            {
                Assert.Contains(Device.Port, window.On(() => window.Get<ComboBox>("comboBoxPorts").Items.Cast<string>().ToArray()));
                Assert.Equal(new[] { "9600", "38400" }, window.On(() => window.Get<ComboBox>("comboBoxBaudRate").Items.Cast<string>().ToArray()));
                Assert.Equal(new[] { "COTP", "COTM", "MPT", "Monitor" }, window.On(() => window.Get<ComboBox>("comboBoxAntType").Items.Cast<string>().ToArray()));
                // The four values match what Start saved, which shows each one was read back and
                // selected at startup.
                Assert.Equal(new[] { Device.Port, "38400", "MPT", "/tmp/app.s19" }, window.On(() => new[] {
                    window.Get<ComboBox>("comboBoxPorts").Text, window.Get<ComboBox>("comboBoxBaudRate").Text,
                    window.Get<ComboBox>("comboBoxAntType").Text, window.Get<TextBox>("textBoxFilename").Text }));
            }
        }

        [Fact]
        public void BrowseFillsTheFileNameAndOffersS19FirstForMonitor()
        {
            // A one-record image is enough, as only the chosen name and the filter index are
            // checked; the same file serves both antenna types.
            string chosen = Harness.S19(1);
            foreach (string antennaType in new[] { "COTP", "Monitor" })
                using (Window window = Start(antennaType, "9600", ""))
                {
                    window.Click("buttonBrowse");
                    FileDialog dialog = window.Pick(chosen);
                    // FilterIndex is one-based: Monitor comes back with 2 and COTP with 1.
                    Assert.Equal(antennaType == "Monitor" ? 2 : 1, dialog.FilterIndex);
                    Assert.Equal(chosen, window.On(() => window.Get<TextBox>("textBoxFilename").Text));
                }
        }

        [Fact]
        public void ChecksWarnOfEachEmptyEntrySaveTheGoodOnesAndReportAPortThatCannotOpen()
        {
            using (Window window = Start("COTP", "9600", "/tmp/app.s19"))
            {
                window.Set("comboBoxPorts", Device.Port); // typed: no device is listed
                string[] fields = { "comboBoxBaudRate", "comboBoxPorts", "comboBoxAntType" };
                string[] warnings = { "Baud Rate Error: Please Select a Port Baud Rate", "Port Name Error: Please Select a COM Port",
                    "Selection Error: Please Select an Antenna Type" };
                // Each pass empties one field, presses Download, expects that field's warning and
                // restores the old text, so only one entry is empty at a time; for example pass 0
                // clears the baud rate and expects the caption Baud Rate Error with its text.
                for (int i = 0; i < fields.Length; i++)
                {
                    string kept = window.On(() => window.Get<ComboBox>(fields[i]).Text);
                    window.Set(fields[i], "");
                    window.Click("buttonDownload");
                    Assert.Equal(warnings[i], window.Answer());
                    window.Set(fields[i], kept);
                }
                // With every combo filled but no file name, the file warning comes up, yet the
                // newly typed baud rate 38400 is already saved and the button stays enabled, so no
                // download began.
                window.Set("textBoxFilename", "");
                window.Set("comboBoxBaudRate", "38400");
                window.Click("buttonDownload");
                Assert.Equal("File Error: Please Select a Filename", window.Answer());
                Assert.Equal("38400", Harness.Saved(Key, "Baud"));
                Assert.True(window.On(() => window.Get<Button>("buttonDownload").Enabled), "a download started");

                // A port name that no device serves passes the empty checks, fails to open and is
                // still saved.
                window.Set("textBoxFilename", "/tmp/app.s19");
                window.Set("comboBoxPorts", "/dev/ttyUSB-none");
                window.Click("buttonDownload");
                Assert.StartsWith("Port Error: ", window.Answer());
                Assert.Equal("/dev/ttyUSB-none", Harness.Saved(Key, "Port"));
            }
        }

        [Fact]
        public void DownloadButtonComesBackAfterTheSafetyTimer()
        {
            using (new Device("cotm")) // answers nothing that a COTP download waits for
            using (Window window = Start("COTP", "9600", Harness.S19(10)))
            {
                window.Click("buttonDownload");
                // The button turning disabled shows the download has started; only the timer,
                // shortened by PassSafetyTimer, re-enables it here.
                Harness.Until(() => !window.On(() => window.Get<Button>("buttonDownload").Enabled), 5000);
                window.PassSafetyTimer();
                Harness.Until(() => window.On(() => window.Get<Button>("buttonDownload").Enabled), 5000);
            }
        }

        /// <summary>
        /// Runs one full download: mode picks the device's behaviour, and exits tells whether the
        /// program should quit on its own once the completion box is closed.
        /// </summary>
        static void Download(string mode, string antennaType, string baud, bool exits)
        {
            string image = Harness.S19(150); // several blocks
            using (Device device = new Device(mode))
            using (Window window = Start(antennaType, baud, image))
            {
                window.Click("buttonDownload");
                // The console text and the progress bar are read while the completion box is still
                // open; the bar's value must equal the image file's length in bytes.
                Assert.Equal("Load Status: Software Load Completed!!!", window.Answer(() =>
                {
                    Assert.Contains("DONE", window.On(() => window.Get<TextBox>("textBoxConsole").Text));
                    Assert.Equal(File.ReadAllBytes(image).Length, window.On(() => window.Get<ProgressBar>("progressBarDownload").Value));
                }));
                // Exited waits up to 5 s for Main to return, so false means the window is still
                // open and Dispose will close it.
                Assert.Equal(exits, window.Exited(5000));
                device.AssertDone();
                // The device stores what it received under the image's file name in its Out
                // directory.
                Assert.Equal(File.ReadAllBytes(image), device.Received(Path.GetFileName(image)));
            }
        }

        /// <summary>
        /// COTP and COTM downloads end with the program exiting, while MPT leaves it running.
        /// </summary>
        [Fact]
        public void CotpDownloadSendsTheImageAndExits() { Download("cotp", "COTP", "38400", true); }

        [Fact]
        public void MptDownloadSendsTheImageEndingOnTest() { Download("mpt", "MPT", "9600", false); }

        [Fact]
        public void CotmDownloadStartsOnMonitorCheckAndExits() { Download("cotm", "COTM", "38400", true); }

        [Fact]
        public void MonitorDownloadSendsTheLoaderThenTheMonitor()
        {
            // Different record counts give the loader and the monitor different file names,
            // image60.s19 and image100.s19, and different contents.
            string loader = Harness.S19(60), monitor = Harness.S19(100);
            using (Device device = new Device("monitor"))
            using (Window window = Start("Monitor", "38400", monitor))
            {
                window.Click("buttonDownload");
                window.Pick(null); // no loader chosen: nothing starts
                Assert.True(window.On(() => window.Get<Button>("buttonDownload").Enabled), "a download started");

                // The second attempt picks the loader; after the instruction box is answered both
                // files reach the device, each stored under its own name.
                window.Click("buttonDownload");
                Assert.Equal("Select Monitor Loader Program", window.Pick(loader).Title);
                Assert.Equal("Load Monitor: Choose SET TEST->Load Monitor on the handheld.", window.Answer());
                Assert.Equal("Load Status: Software Load Completed!!!", window.Answer());
                Assert.True(window.Exited(5000));
                device.AssertDone();
                Assert.Equal(File.ReadAllBytes(loader), device.Received(Path.GetFileName(loader)));
                Assert.Equal(File.ReadAllBytes(monitor), device.Received(Path.GetFileName(monitor)));
            }
        }
    }
}
