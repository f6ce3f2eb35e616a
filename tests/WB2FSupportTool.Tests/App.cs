using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WB2FSupportTool;
using Xunit;

// The program is static and single: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WB2FSupportTool.Tests
{
    /// <summary>
    /// The program as Main starts it (Program.Init, then the main window on its own UI thread),
    /// and the device stand-in in-process. Started once for all tests.
    /// </summary>
    static class App
    {
        public const int TcpPort = 19004;
        // Not the README's 9005/9006, so a developer's stand-in does not clash.
        public const int UdpPort = 19005;
        public const int UdpLocalPort = 19006;
        private static FormMain form;
        public static ScannerStub.Device Device;

        public static FormMain Form
        {
            get
            {
                lock (typeof(App))
                {
                    if (form == null)
                    {
                        Start();
                    }
                }
                return form;
            }
        }

        private static void Start()
        {
            Properties.Settings.Default["UDPRemotePort"] = UdpPort;
            Properties.Settings.Default["UDPLocalPort"] = UdpLocalPort;
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            Device = new ScannerStub.Device(Path.Combine(dir, "SettingInfo.csv"), TcpPort, UdpPort);
            Device.Start();
            ManualResetEvent shown = new ManualResetEvent(false);
            FormMain f = null;
            Thread ui = new Thread(delegate ()
            {
                Program.Init();
                f = Program.GetMainForm();
                f.Shown += delegate { shown.Set(); };
                Application.Run(f);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            if (!shown.WaitOne(60000))
            {
                throw new TimeoutException("the main window did not show");
            }
            form = f;
        }

        public static void Ui(Action a)
        {
            Form.Invoke(a);
        }

        public static T Ui<T>(Func<T> f)
        {
            return (T)Form.Invoke(f);
        }

        /// <summary>
        /// Waits until cond holds (checked on the UI thread), letting queued UI work run.
        /// </summary>
        public static bool WaitFor(Func<bool> cond, int ms = 20000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                // Bounded, so a flooded UI thread fails the wait instead of hanging the run.
                IAsyncResult r = Form.BeginInvoke(cond);
                if (!r.AsyncWaitHandle.WaitOne(Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
                {
                    return false;
                }
                if ((bool)Form.EndInvoke(r))
                {
                    return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>
        /// Before each test: no box or dialog left open, messages shown, the Read page, an empty
        /// monitor.
        /// </summary>
        public static void Reset()
        {
            Ui(delegate
            {
                foreach (Form f in OpenForms())
                {
                    if (f != Form)
                    {
                        f.Close();
                    }
                }
                Program.m_CenterMessageBoxVisible = true;
                Form.Enabled = true;
                Form.tabLeft.SelectedTab = Form.tabRead;
                Form.lstMonitor.Items.Clear();
            });
        }

        private static List<Form> OpenForms()
        {
            List<Form> list = new List<Form>();
            foreach (Form f in Application.OpenForms)
            {
                list.Add(f);
            }
            return list;
        }

        private static Form Find(string typeName)
        {
            foreach (Form f in OpenForms())
            {
                if (f.GetType().Name == typeName && f.Visible)
                {
                    return f;
                }
            }
            return null;
        }

        /// <summary>
        /// Shows the page holding c, checks c can be used, then clicks it later on the UI thread,
        /// since a click may open a modal box.
        /// </summary>
        public static void Click(Control c)
        {
            bool ok = false;
            ManualResetEvent ready = new ManualResetEvent(false);
            ManualResetEvent done = new ManualResetEvent(false);
            clicked = done;
            Form.BeginInvoke((Action)delegate
            {
                try
                {
                    for (Control p = c; p.Parent != null; p = p.Parent)
                    {
                        TabControl tc = p.Parent.Parent as TabControl;
                        if (p.Parent is TabPage && tc != null)
                        {
                            tc.SelectedTab = (TabPage)p.Parent;
                        }
                    }
                    ok = c.CanSelect;
                }
                finally
                {
                    ready.Set();
                }
                if (ok)
                {
                    ((Button)c).PerformClick();
                }
                done.Set();
            });
            Assert.True(ready.WaitOne(20000), "UI thread busy");
            Assert.True(ok, c.Name + " " + c.Text + " cannot be clicked");
        }

        private static ManualResetEvent clicked;

        /// <summary>
        /// Waits until the last click's handler has returned (after any box it opened).
        /// </summary>
        public static bool Clicked(int ms = 20000)
        {
            return clicked.WaitOne(ms);
        }

        /// <summary>
        /// Waits for a message box, closes it and gives its text (null when none shows).
        /// </summary>
        public static string Message(int ms = 20000)
        {
            string text = null;
            WaitFor(delegate
            {
                Form f = Find("MessageBoxForm");
                if (f == null)
                {
                    return false;
                }
                text = (string)Get(f, "msgbox_text");
                f.Close();
                return true;
            }, ms);
            return text;
        }

        /// <summary>
        /// The text of the message box open now, or null.
        /// </summary>
        public static string OpenMessage()
        {
            return Ui(delegate
            {
                Form f = Find("MessageBoxForm");
                return f == null ? null : (string)Get(f, "msgbox_text");
            });
        }

        /// <summary>
        /// Fills the next file dialog (Mono's managed one) with path and presses its OK button.
        /// </summary>
        public static void FileDialog(string path)
        {
            bool done = WaitFor(delegate
            {
                Form f = Find("DialogForm");
                if (f == null)
                {
                    return false;
                }
                object dlg = Get(f, "owner");
                ((ComboBox)Get(dlg, "fileNameComboBox")).Text = path;
                ((Button)Get(dlg, "openSaveButton")).PerformClick();
                return true;
            });
            Assert.True(done, "no file dialog");
        }

        /// <summary>
        /// Connects to the stand-in with the Connect button and waits until every setting is read.
        /// </summary>
        public static void Connect(Const.PORTTYPE type = Const.PORTTYPE.TCPIP)
        {
            Ui(delegate
            {
                if (Program.IsOpen())
                {
                    Form.btnDisconnect.PerformClick();
                }
                Program.toolSettingData.SetIntData(10001, (int)type);
                Program.toolSettingData.SetIntData(10052, TcpPort);
                Form.UpdateButtons();
            });
            Click(Form.btnConnect);
            Assert.True(WaitFor(delegate { return Program.IsOpen() && Program.IsReceived() && !Form.progressBar1.Visible; }),
                "settings not read");
        }

        public static void Disconnect()
        {
            Ui(delegate
            {
                if (Program.IsOpen())
                {
                    Form.btnDisconnect.PerformClick();
                }
            });
        }

        /// <summary>
        /// The monitor's TX or RX lines without their time stamp.
        /// </summary>
        public static List<string> Monitor(bool tx)
        {
            string tag = tx ? " TX " : " RX ";
            return Ui(delegate
            {
                List<string> ret = new List<string>();
                foreach (object o in Form.lstMonitor.Items)
                {
                    string s = o.ToString();
                    int i = s.IndexOf(tag);
                    if (i >= 0 && i < 14)
                    {
                        ret.Add(s.Substring(i + tag.Length));
                    }
                }
                return ret;
            });
        }

        public static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "wb2ftest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private static FieldInfo Field(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, Any);
                if (f != null)
                {
                    return f;
                }
            }
            throw new MissingFieldException(name);
        }

        public static object Get(object o, string name)
        {
            return Field(o.GetType(), name).GetValue(o);
        }

        public static void Set(object o, string name, object value)
        {
            Field(o.GetType(), name).SetValue(o, value);
        }

        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, Any).Invoke(o, args);
        }
    }

    /// <summary>
    /// Every test starts from App.Reset.
    /// </summary>
    public abstract class AppTest
    {
        internal static FormMain F
        {
            get { return App.Form; }
        }

        protected AppTest()
        {
            App.Reset();
        }
    }
}
