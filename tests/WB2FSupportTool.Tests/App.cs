using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using WB2FSupportTool;

namespace WB2FSupportTool.Tests
{
    /// <summary>
    /// The program as Main starts it (Program.Init, then the main window on its own UI thread),
    /// and the device stand-in in-process. Started once for all tests.
    /// </summary>
    static class App
    {
        public const int TcpPort = 19004;
        public const int UdpPort = 9005;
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
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            Device = new ScannerStub.Device(Path.Combine(dir, "SettingInfo.csv"), TcpPort, UdpPort);
            Device.Start();
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread ui = new Thread(delegate ()
            {
                Program.Init();
                form = Program.GetMainForm();
                form.Shown += delegate { shown.Set(); };
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            shown.WaitOne(30000);
        }

        /// <summary>
        /// Runs a on the UI thread and waits for it.
        /// </summary>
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
        public static bool WaitFor(Func<bool> cond, int ms = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                if (Ui(cond))
                {
                    return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>
        /// Connects over TCP to the stand-in and waits until every setting is read.
        /// </summary>
        public static void ConnectTcp()
        {
            Ui(delegate
            {
                if (Program.IsOpen())
                {
                    Form.btnDisconnect.PerformClick();
                }
                Program.toolSettingData.SetIntData(10001, (int)Const.PORTTYPE.TCPIP);
                Program.toolSettingData.SetIntData(10052, TcpPort);
                Form.btnConnect.PerformClick();
            });
            WaitFor(delegate { return Program.IsOpen() && Program.IsReceived() && !Form.progressBar1.Visible; });
        }
    }
}
