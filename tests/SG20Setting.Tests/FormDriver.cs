using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The registry and the X display are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SG20Setting.Tests
{
    // Drives the real form as a user does: shown on one UI thread with its
    // own message loop (under Xvfb), its controls found by name.
    sealed class FormDriver : IDisposable
    {
        static readonly Control ui;
        public readonly SG20Setting Form;

        static FormDriver()
        {
            Control control = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
            {
                control = new Control();
                IntPtr handle = control.Handle;
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            ui = control;
        }

        // With checkThreads, a control that the form's worker threads touch
        // without marshalling throws, as under .NET's debugger. Off where a
        // worker thread shows a message box: Mono's disables the other forms
        // from that thread.
        public FormDriver(bool checkThreads = true)
        {
            Control.CheckForIllegalCrossThreadCalls = checkThreads;
            ManualResetEvent shown = new ManualResetEvent(false);
            Form = (SG20Setting)ui.Invoke((Func<SG20Setting>)(() =>
            {
                SG20Setting form = new SG20Setting();
                form.Shown += (s, e) => shown.Set();
                form.Show();
                return form;
            }));
            Assert.True(shown.WaitOne(30000), "the form did not show");
        }

        // The stand-in dongle behind the form's serial port.
        public Stubs.Dongle Dongle
        {
            get
            {
                object port = Private("SerialPort");
                return (Stubs.Dongle)port.GetType().GetProperty("Dongle").GetValue(port);
            }
        }

        // Bytes from the dongle, handed on by the port as one read.
        public void Receive(byte[] bytes)
        {
            object port = Private("SerialPort");
            port.GetType().GetMethod("Send", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(port, new object[] { 0, bytes });
        }

        public object Private(string field)
        {
            return typeof(SG20Setting).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        // On the UI thread, through a control of the driver's own, which
        // outlives the form.
        public T Ui<T>(Func<T> get)
        {
            return (T)ui.Invoke(get);
        }

        public void Ui(Action act)
        {
            ui.Invoke(act);
        }

        public T Find<T>(string name) where T : Control
        {
            return (T)Form.Controls.Find(name, true)[0];
        }

        public string Text(string name)
        {
            return Ui(() => Find<Control>(name).Text.TrimEnd('\0'));
        }

        // Without waiting: a click may open a message box on the UI thread.
        public void Click(string name)
        {
            ui.BeginInvoke((Action)(() => Find<Button>(name).PerformClick()));
        }

        public void Pick(string name, string item)
        {
            Ui(() =>
            {
                ComboBox box = Find<ComboBox>(name);
                box.SelectedIndex = box.Items.IndexOf(item);
            });
        }

        // A real key press on the X display, with the pointer over the form.
        public void Press(string keys)
        {
            System.Drawing.Point corner = Ui(() => Form.PointToScreen(new System.Drawing.Point(20, 20)));
            Process xdotool = Process.Start("xdotool", string.Format("mousemove {0} {1} key {2}", corner.X, corner.Y, keys));
            xdotool.WaitForExit();
        }

        public string[] Items(string name)
        {
            return Ui(() => Find<ComboBox>(name).Items.Cast<object>().Select(o => o.ToString()).ToArray());
        }

        public static void Until(Func<bool> done, int milliseconds, string what)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                {
                    throw new TimeoutException("waited for " + what);
                }
                Thread.Sleep(100);
            }
        }

        // Waits for the next message box, closes it with its button and
        // returns its text.
        public static string Message(int milliseconds)
        {
            Form box = null;
            Until(() => (box = OpenMessageBox()) != null, milliseconds, "a message box");
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            box.Invoke((Action)(() => box.Controls.OfType<Button>().First().PerformClick()));
            Until(() => !box.Visible || box.IsDisposed, 5000, "the message box to close");
            return text;
        }

        static Form OpenMessageBox()
        {
            try
            {
                return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
            }
            catch (InvalidOperationException)
            {
                return null; // the list changed while it was read: look again
            }
        }

        // 開始 on the dongle's port; returns when 検索 can be clicked.
        public void Open()
        {
            Pick("CmbComPort", "COM3");
            Click("BtnOpen");
            Until(() => Text("TxtMacAdrs") != "" && Ui(() => Find<Button>("BtnParentSetting").Enabled), 15000, "the dongle's MAC");
        }

        // 開始, then 検索 on the channel; returns when the first board's
        // version shows.
        public void OpenAndSearch(string channel)
        {
            Open();
            Search(channel);
        }

        public void Search(string channel)
        {
            Pick("CmbChannel", channel);
            Click("BtnParentSetting");
            Until(() => Text("TxtFirmup") != "" && Text("TxtMessage") == "", 60000, "the search");
        }

        public void Dispose()
        {
            if (!Form.IsDisposed)
            {
                Ui(() => Form.Dispose());
            }
        }
    }
}
