/*
 * Test plumbing shared by both test classes: Device runs stubs/device.py in one mode as a child
 * process linked at a fixed pseudo-terminal path, and Window runs a program's own Main on a single
 * shared STA thread, reaching into its private fields and the platform's dialog forms by
 * reflection. Harness polls conditions, writes and reads saved settings in the current user's
 * registry, and writes small S19 images. Because every Window shares one UI thread, every Device
 * uses the same Port and settings sit in one registry key per program, parallel test runs are
 * switched off.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuameRa.Tests
{
    /// <summary>stubs/device.py in one mode, on a pseudo-terminal linked as Port.</summary>
    sealed class Device : IDisposable
    {
        /// <summary>
        /// Every Device links here, so only one can run at a time; the tests save this path as the
        /// program's port.
        /// </summary>
        public const string Port = "/dev/ttyUSB9";
        /// <summary>
        /// A fresh directory per Device, named from a new GUID, where the device writes what it
        /// receives.
        /// </summary>
        public readonly string Out = Path.Combine(Path.GetTempPath(), "quamera-" + Guid.NewGuid().ToString("N"));
        readonly Process process;
        /// <summary>
        /// Standard error of the device, gathered by the asynchronous handler under a lock and
        /// shown in failure messages.
        /// </summary>
        readonly StringBuilder log = new StringBuilder();

        public Device(string mode)
        {
            // Walks up from the test binaries' directory until a folder holding stubs/device.py is
            // found.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "device.py")))
                root = Path.GetDirectoryName(root);
            Directory.CreateDirectory(Out);
            process = Process.Start(new ProcessStartInfo("python3",
                "\"" + Path.Combine(root, "stubs", "device.py") + "\" " + mode + " --link " + Port + " --out \"" + Out + "\"")
                { UseShellExecute = false, RedirectStandardError = true });
            process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            process.BeginErrorReadLine();
            // The device counts as ready once its standard error mentions the link at Port; the
            // constructor fails after 10 s otherwise.
            Harness.Until(() => log.ToString().Contains(" on " + Port), 10000);
        }

        public void AssertDone()
        {
            // Waits up to 30 s; the second, untimed wait lets the asynchronous stderr reads
            // finish, so the log in the message below is complete.
            Assert.True(process.WaitForExit(30000), "the device did not finish: " + log);
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, "the device failed: " + log);
        }

        public byte[] Received(string name) { return File.ReadAllBytes(Path.Combine(Out, name)); }

        /// <summary>
        /// A device still running is killed and its link at Port deleted, so the next Device can
        /// create the same path; the output directory is then deleted.
        /// </summary>
        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
                File.Delete(Port);
            }
            Directory.Delete(Out, true);
        }
    }

    /// <summary>A program started by its own Main, driven as a user drives it. Every program runs on
    /// one thread, the first to use Windows Forms: Mono posts Application.Exit's quit message there.</summary>
    sealed class Window : IDisposable
    {
        /// <summary>
        /// Entry points waiting to run, each paired with the event set when its Main returns; the
        /// UI thread behind the queue starts when the Window type is first used.
        /// </summary>
        static readonly BlockingCollection<Tuple<MethodInfo, ManualResetEventSlim>> mains = StartUiThread();
        /// <summary>
        /// Set by the UI thread once this window's Main has returned; Exited and Dispose wait on
        /// it.
        /// </summary>
        readonly ManualResetEventSlim ended = new ManualResetEventSlim();
        public readonly Form Form;

        /// <summary>
        /// Starts a background STA thread that runs queued entry points one after another: each
        /// Main blocks in Application.Run until its form closes, so the next queued program starts
        /// only after that.
        /// </summary>
        static BlockingCollection<Tuple<MethodInfo, ManualResetEventSlim>> StartUiThread()
        {
            var queue = new BlockingCollection<Tuple<MethodInfo, ManualResetEventSlim>>();
            Thread ui = new Thread(() =>
            {
                foreach (var run in queue.GetConsumingEnumerable())
                {
                    Thread.Sleep(200);
                    Application.DoEvents(); // takes the quit message that the last program's Application.Exit left
                    // Main is invoked with no arguments; the finally sets the event even when Main
                    // throws, so waiters are released.
                    try { run.Item1.Invoke(null, null); }
                    finally { run.Item2.Set(); }
                }
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            return queue;
        }

        /// <summary>
        /// Lists the forms open before queuing the entry point, so the new window is told apart
        /// from any left from an earlier test.
        /// </summary>
        public Window(Type form1)
        {
            Form[] before = Forms();
            mains.Add(Tuple.Create(form1.Assembly.EntryPoint, ended));
            // Waits up to 20 s for a new form of the given type, then up to 20 s more for its
            // private shown flag.
            Form = Harness.Until(() => Forms().FirstOrDefault(f => f.GetType() == form1 && !before.Contains(f)), 20000);
            FieldInfo shown = typeof(Form).GetField("shown_raised", BindingFlags.Instance | BindingFlags.NonPublic); // after Load
            Harness.Until(() => (bool)shown.GetValue(Form), 20000);
        }

        static Form[] Forms()
        {
            try { return Application.OpenForms.Cast<Form>().ToArray(); }
            catch (InvalidOperationException) { return new Form[0]; } // changed while read
        }

        /// <summary>
        /// Reads a private instance field of the form by name on the calling thread; values taken
        /// from the controls it returns should be read through On.
        /// </summary>
        public T Get<T>(string field)
        {
            return (T)Form.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
        }

        /// <summary>
        /// Runs read on the form's UI thread and blocks until its result comes back.
        /// </summary>
        public R On<R>(Func<R> read) { return (R)Form.Invoke(read); }

        /// <summary>Types into a field, replacing what a list had selected there.</summary>
        public void Set(string field, string text)
        {
            // The assignment's value is returned only because On takes a function.
            On(() =>
            {
                if (Get<Control>(field) is ComboBox combo)
                    combo.SelectedIndex = -1;
                return Get<Control>(field).Text = text;
            });
        }

        /// <summary>Presses a button; what it opens is answered with Answer or Pick.</summary>
        public void Click(string button) { Form.BeginInvoke((Action)(() => Get<Button>(button).PerformClick())); }

        /// <summary>
        /// Finds a visible form, other than the main one, that passes which, waiting up to 90 s, as
        /// a box may appear only at the end of a whole download.
        /// </summary>
        Form Dialog(Func<Form, bool> which)
        {
            return Harness.Until(() => Forms().FirstOrDefault(f => f != Form && f.Visible && which(f)), 90000);
        }

        /// <summary>Waits for a message box, runs look while it is open, presses OK; returns its caption and text.</summary>
        public string Answer(Action look = null)
        {
            // Matches the platform's message box form by type name and reads its text from a
            // private field; the result is the caption, a colon and a space, then the text, so an
            // empty caption gives a string starting with ': '.
            Form box = Dialog(f => f.GetType().Name == "MessageBoxForm");
            string text = box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
            // look runs while the box is still open, so the program is still waiting inside it.
            look?.Invoke();
            Button[] buttons = (Button[])box.GetType().GetField("buttons", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
            // The buttons array can hold null entries, which are skipped.
            Button ok = buttons.First(b => b != null && b.Text == "OK");
            // Clicked through BeginInvoke on the box's thread; the wait then lasts until the box
            // is disposed or hidden.
            box.BeginInvoke((Action)ok.PerformClick);
            Harness.Until(() => box.IsDisposed || !box.Visible, 10000);
            return text;
        }

        /// <summary>Types a file name into the open file dialog and presses Open, or for null presses Cancel; returns the dialog.</summary>
        public FileDialog Pick(string fileName)
        {
            // The dialog form keeps its FileDialog in a private owner field, and part reads that
            // dialog's own private controls by name.
            Form form = Dialog(f => f.GetType().Name == "DialogForm");
            FileDialog dialog = (FileDialog)form.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            Func<string, Control> part = name => (Control)typeof(FileDialog).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog);
            // Typing and clicking are posted to the dialog's thread rather than invoked, so this
            // thread does not block while the program handles the choice.
            form.BeginInvoke((Action)(() =>
            {
                if (fileName != null)
                    part("fileNameComboBox").Text = fileName;
                ((Button)part(fileName == null ? "cancelButton" : "openSaveButton")).PerformClick();
            }));
            Harness.Until(() => form.IsDisposed || !form.Visible, 10000);
            return dialog;
        }

        /// <summary>Lets the 14 minutes of the program's safety timer pass at once.</summary>
        public void PassSafetyTimer()
        {
            // The timer is a static field of the form, so it is read without an instance.
            System.Timers.Timer timer = (System.Timers.Timer)Form.GetType().GetField("aTimer", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Assert.Equal(14 * 60 * 1000, timer.Interval);
            Assert.True(timer.Enabled);
            // Setting Interval on a running System.Timers.Timer restarts its count, so it fires
            // about 100 ms later instead of after the 840000 ms checked above.
            timer.Interval = 100;
        }

        /// <summary>
        /// True once Main has returned within the given time.
        /// </summary>
        public bool Exited(int milliseconds) { return ended.Wait(milliseconds); }

        /// <summary>
        /// Closes the main form if the program is still running, then waits up to 10 s for Main to
        /// return, so the next Window starts on a free UI thread.
        /// </summary>
        public void Dispose()
        {
            if (!ended.IsSet && !Form.IsDisposed)
                Form.BeginInvoke((Action)Form.Close);
            ended.Wait(10000);
        }
    }

    static class Harness
    {
        /// <summary>
        /// Calls found every 100 ms until it returns something other than default(T), meaning true
        /// for a bool or non-null for a reference; each try comes before the time check, so a 5000
        /// ms limit gives about 50 tries before the assertion fails.
        /// </summary>
        public static T Until<T>(Func<T> found, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                T value = found();
                if (!Equals(value, default(T)))
                    return value;
                Assert.True(watch.ElapsedMilliseconds < milliseconds, "waited " + milliseconds + " ms in vain");
                Thread.Sleep(100);
            }
        }

        /// <summary>Sets the program's saved settings under HKCU\Software\Ixvitra; a null value is removed.</summary>
        public static void Settings(string program, params string[] namesAndValues)
        {
            // Arguments come as name, value pairs; the key is created if missing, and removing an
            // absent value is not an error.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Ixvitra\" + program))
                for (int i = 0; i < namesAndValues.Length; i += 2)
                    if (namesAndValues[i + 1] == null)
                        key.DeleteValue(namesAndValues[i], false);
                    else
                        key.SetValue(namesAndValues[i], namesAndValues[i + 1]);
        }

        public static string Saved(string program, string name)
        {
            // Opens the same key read-only; a value that is not there comes back as null.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Ixvitra\" + program))
                return (string)key.GetValue(name);
        }

        /// <summary>An S19 image of the given number of records, with 'S' in it only at each record's start.</summary>
        public static string S19(int records)
        {
            // The file name depends only on the record count, so calls with the same count rewrite
            // the same file.
            string path = Path.Combine(Path.GetTempPath(), "image" + records + ".s19");
            StringBuilder text = new StringBuilder("S00600004844521B\r\n");
            for (int r = 0; r < records; r++)
                text.AppendFormat("S113{0:X4}{1}{2:X2}\r\n", r * 16, string.Concat(Enumerable.Range(r, 16).Select(b => (b * 7 % 256).ToString("X2"))), r % 256);
            // A fixed end record follows the data records.
            File.WriteAllText(path, text + "S9030000FC\r\n");
            return path;
        }
    }
}
