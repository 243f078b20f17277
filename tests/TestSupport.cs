using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Interfaces;
using Brimerel.TriPlusII.InstrumentServer;
using Brimerel.TriPlusII.Managers;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Brimerel.TriPlusII.Tests
{
    /// <summary>
    /// The plug-in as the host joins it: managers, the stand-in server and the editor in a window.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public readonly MethodViewManager Manager = new MethodViewManager();
        public readonly TriPlusIIServerStandIn Server = new TriPlusIIServerStandIn();
        public readonly Form Window = new Form();

        public Host(int triPlusType = 0)
        {
            Manager.AppEnvironment = new AppEnvironment { InstID = 7, ViewID = 3, InstanceID = 1 };
            Manager.ConfigurationData = new TriPlusIIConfigurationData { TriPlusType = triPlusType };
            Manager.VirInstService = Server;
            Manager.Initialize();
            Manager.MethodEditorManager.CreateVisual(Window.Handle);
            Manager.New();
            Window.Show();
            Application.DoEvents();
        }

        public MethodEditorManager Editor { get { return Manager.MethodEditorManager; } }

        /// <summary>
        /// A new method of a mode, chosen as the user does on the page of a new method.
        /// </summary>
        public void NewMethod(string mode)
        {
            Brimerel.TriPlusII.Utilities.EventUtility.RaiseEvent(Definitions.eEventType.SENT_TO_VIEW, "EVENT_METHOD_EDITOR_NewMethod" + "7" + "3", this, mode);
        }

        public void Dispose()
        {
            Editor.MethodEditorView.Shutdown();
            Window.Dispose();
        }
    }

    /// <summary>
    /// Answers the modal windows that a call opens on this thread: each is handed to the next
    /// answer, which fills it in and says how it closes.
    /// </summary>
    public static class Modal
    {
        public static List<string> Seen = new List<string>();
        private static Timer m_Timer;

        public static void Answer(params Func<Form, DialogResult>[] answers)
        {
            Queue<Func<Form, DialogResult>> queue = new Queue<Func<Form, DialogResult>>(answers);
            Seen = new List<string>();
            if (m_Timer != null)
            {
                m_Timer.Dispose();
            }
            Timer timer = m_Timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !f.InvokeRequired);
                if (form == null || queue.Count == 0)
                {
                    timer.Enabled = queue.Count > 0;
                    return;
                }
                Seen.Add(form.Text + "|" + string.Join("|", AllControls(form).Select(c => c.Text)) + "|" + string.Join("|", Texts(form)));
                form.DialogResult = queue.Dequeue()(form);
            };
            timer.Start();
        }

        /// <summary>
        /// Closes the message that a command shows on its own thread once it has ended.
        /// </summary>
        public static void CloseMessageOfCommand()
        {
            Form message = null;
            Xunit.Assert.True(System.Threading.SpinWait.SpinUntil(() => (message = Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(form => form.Modal && form.InvokeRequired)) != null, 10000));
            message.BeginInvoke(new MethodInvoker(() => message.DialogResult = DialogResult.OK));
            Xunit.Assert.True(System.Threading.SpinWait.SpinUntil(() => !Application.OpenForms.Cast<Form>().ToList().Contains(message), 5000));
        }

        /// <summary>
        /// The texts a window keeps in its own fields, such as the message of a message box,
        /// which Mono draws instead of putting into a control.
        /// </summary>
        private static IEnumerable<string> Texts(Form form)
        {
            return form.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Where(field => field.FieldType == typeof(string)).Select(field => (string)field.GetValue(form));
        }

        public static IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandChild in AllControls(child))
                {
                    yield return grandChild;
                }
            }
        }

        public static T Find<T>(Control parent) where T : Control
        {
            return AllControls(parent).OfType<T>().First();
        }
    }

    /// <summary>
    /// The host's structured storage, in memory.
    /// </summary>
    public class MemoryStorage : IStorage
    {
        public readonly Dictionary<string, MemoryStream> Streams = new Dictionary<string, MemoryStream>();

        public void CreateStream(string name, uint mode, uint reserved1, uint reserved2, out IStream stream)
        {
            Streams[name] = new MemoryStream();
            stream = new ComStream(Streams[name]);
        }

        public void OpenStream(string name, IntPtr reserved1, uint mode, uint reserved2, out IStream stream)
        {
            stream = Streams.ContainsKey(name) ? new ComStream(new MemoryStream(Streams[name].ToArray())) : null;
        }

        public string Text(string name)
        {
            return System.Text.Encoding.UTF8.GetString(Streams[name].ToArray());
        }
    }

    public class ComStream : IStream
    {
        private readonly MemoryStream m_Stream;

        public ComStream(MemoryStream stream) { m_Stream = stream; }

        public void Read(byte[] pv, int cb, IntPtr pcbRead) { Marshal.WriteInt32(pcbRead, m_Stream.Read(pv, 0, cb)); }
        public void Write(byte[] pv, int cb, IntPtr pcbWritten) { m_Stream.Write(pv, 0, cb); }
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) { m_Stream.Seek(dlibMove, (SeekOrigin)dwOrigin); }
        public void SetSize(long libNewSize) { m_Stream.SetLength(libNewSize); }
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
        public void Commit(int grfCommitFlags) { }
        public void Revert() { throw new NotSupportedException(); }
        public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag) { throw new NotSupportedException(); }
        public void Clone(out IStream ppstm) { throw new NotSupportedException(); }
    }
}

namespace Brimerel.TriPlusII.Tests
{
    /// <summary>
    /// What the user sees and does in the editor.
    /// </summary>
    public static class Screen
    {
        /// <summary>
        /// Enters a value into the editor of that name, as the user does.
        /// </summary>
        public static void Edit(Control root, string name, string value)
        {
            Control editor = Modal.AllControls(root).First(c => c.Name == name && !(c is TabPage));
            ComboBox comboBox = editor as ComboBox;
            if (comboBox == null)
            {
                editor.Text = value;
                return;
            }
            comboBox.SelectedItem = comboBox.Items.Cast<object>().First(item => value == (string)item.GetType().GetField("Value").GetValue(item));
        }

        /// <summary>
        /// The names of the tabs the editor shows.
        /// </summary>
        public static string[] Tabs(Control root)
        {
            return Modal.AllControls(root).OfType<TabControl>().First().TabPages.Cast<TabPage>().Select(page => page.Name.Replace("tabPage", "")).ToArray();
        }

        public static TabPage Tab(Control root, string id)
        {
            return Modal.AllControls(root).OfType<TabControl>().First().TabPages.Cast<TabPage>().First(page => page.Name == "tabPage" + id);
        }
    }
}
