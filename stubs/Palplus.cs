// Stand-in for the autosampler vendor's client-driver, apps-launcher and UI helper library. Instead
// of starting the vendor's separate programs it opens a plain placeholder window for each app.
namespace Ctc.Palplus.Integration.Driver.DataExchange
{
    using System;
    using System.Text;

    public class ExchangeDataPackage
    {
        private ExchangeDataPackage(string text)
        {
            Text = text;
        }

        /// <summary>The package bytes read as UTF-8.</summary>
        public string Text { get; }

        public static ExchangeDataPackage FromByteArray(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            return new ExchangeDataPackage(Encoding.UTF8.GetString(data));
        }
    }
}

namespace Ctc.Palplus.Integration.Driver.Apps
{
    public interface IPalApp
    {
        void WaitForInputIdle();
        void WaitForFinish();
        void Close();
    }

    public interface IPalPlusAppsLauncherService
    {
        bool IsStarted(string appName);
        bool CheckCompatibility(ref string message);
        IPalApp Start(string appName);
    }

    public static class TerminalAppInfo
    {
        public static string Name = "Terminal";
    }

    public static class Pal3DViewerAppInfo
    {
        public static string Name = "3DViewer";
    }
}

namespace Ctc.Palplus.Integration.Driver
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;
    using Ctc.Palplus.Integration.Driver.Apps;
    using Ctc.Palplus.Integration.Driver.DataExchange;

    public static class ScriptingFactory
    {
        public static ClientDriver CreateClientDriver(ExchangeDataPackage package)
        {
            if (package == null)
            {
                throw new ArgumentNullException(nameof(package));
            }
            return new ClientDriver(package);
        }
    }

    public class ClientDriver
    {
        internal ClientDriver(ExchangeDataPackage package)
        {
            Services = new ServiceContainer(new AppsLauncher(package));
        }

        public ServiceContainer Services { get; }
    }

    public class ServiceContainer
    {
        private readonly IPalPlusAppsLauncherService m_launcher;

        internal ServiceContainer(IPalPlusAppsLauncherService launcher)
        {
            m_launcher = launcher;
        }

        public T GetService<T>() where T : class
        {
            if (typeof(T) == typeof(IPalPlusAppsLauncherService))
            {
                return (T)m_launcher;
            }
            return null;
        }
    }

    /// <summary>Opens placeholder app windows. The register of running apps is shared by all drivers.</summary>
    internal class AppsLauncher : IPalPlusAppsLauncherService
    {
        private static readonly Dictionary<string, PlaceholderApp> s_running = new Dictionary<string, PlaceholderApp>();

        private readonly ExchangeDataPackage m_package;

        public AppsLauncher(ExchangeDataPackage package)
        {
            m_package = package;
        }

        public bool IsStarted(string appName)
        {
            lock (s_running)
            {
                return s_running.ContainsKey(appName);
            }
        }

        public bool CheckCompatibility(ref string message)
        {
            message = string.Empty;
            return true;
        }

        /// <summary>Returns the running app of that name if there is one, else opens a new window.</summary>
        public IPalApp Start(string appName)
        {
            PlaceholderApp app;
            lock (s_running)
            {
                if (s_running.TryGetValue(appName, out app))
                {
                    return app;
                }
                app = new PlaceholderApp(appName, appName + " - " + m_package.Text);
                s_running[appName] = app;
            }
            app.Begin();
            return app;
        }

        internal static void Unregister(string appName, PlaceholderApp app)
        {
            lock (s_running)
            {
                PlaceholderApp current;
                if (s_running.TryGetValue(appName, out current) && current == app)
                {
                    s_running.Remove(appName);
                }
            }
        }
    }

    /// <summary>One placeholder window with its own STA thread and message loop.</summary>
    internal class PlaceholderApp : IPalApp
    {
        private static readonly TimeSpan s_idleTimeout = TimeSpan.FromSeconds(10);

        private readonly string m_name;
        private readonly string m_title;
        private readonly Thread m_thread;
        private readonly ManualResetEvent m_shown = new ManualResetEvent(false);
        private readonly object m_sync = new object();
        private Form m_form;
        private bool m_closeRequested;

        public PlaceholderApp(string name, string title)
        {
            m_name = name;
            m_title = title;
            m_thread = new Thread(Run);
            m_thread.Name = "Placeholder app " + name;
            m_thread.IsBackground = true;
            m_thread.SetApartmentState(ApartmentState.STA);
        }

        public void Begin()
        {
            m_thread.Start();
        }

        public void WaitForInputIdle()
        {
            m_shown.WaitOne(s_idleTimeout);
        }

        public void WaitForFinish()
        {
            if (Thread.CurrentThread != m_thread)
            {
                m_thread.Join();
            }
        }

        public void Close()
        {
            Form form;
            lock (m_sync)
            {
                m_closeRequested = true;
                form = m_form;
            }
            // Before its handle exists the form is closed by its own Shown handler instead.
            if (form != null && form.IsHandleCreated)
            {
                try
                {
                    form.BeginInvoke((MethodInvoker)form.Close);
                }
                catch (InvalidOperationException)
                {
                    // The window went away meanwhile.
                }
            }
            AppsLauncher.Unregister(m_name, this);
        }

        private void Run()
        {
            Form form = new Form();
            form.Text = m_title;
            form.ClientSize = new Size(420, 120);
            form.StartPosition = FormStartPosition.CenterScreen;
            Label label = new Label();
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.Text = "Stand-in for the autosampler app \"" + m_name + "\".";
            form.Controls.Add(label);
            form.Shown += delegate
            {
                m_shown.Set();
                bool close;
                lock (m_sync)
                {
                    close = m_closeRequested;
                }
                if (close)
                {
                    form.Close();
                }
            };
            lock (m_sync)
            {
                m_form = form;
            }
            try
            {
                Application.Run(form);
            }
            finally
            {
                lock (m_sync)
                {
                    m_form = null;
                }
                m_shown.Set();
                AppsLauncher.Unregister(m_name, this);
                form.Dispose();
            }
        }
    }
}

namespace Ctc.Palplus.Integration.Controls.Base
{
    using System;
    using System.Windows.Forms;

    /// <summary>Shows the wait cursor until disposed, then puts back the cursor it replaced.</summary>
    public class WaitCursorBlock : IDisposable
    {
        private readonly Cursor m_saved;

        public WaitCursorBlock()
        {
            m_saved = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
        }

        public void Dispose()
        {
            Cursor.Current = m_saved;
        }
    }
}
