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
            Modal.Answer();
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
            Modal.Check();
        }
    }

    /// <summary>
    /// Answers the modal windows that a call opens on this thread: each is handed to the next
    /// answer, which fills it in and says how it closes. A window that no answer expects, or
    /// whose answer fails, is cancelled, and Check fails the test for it.
    /// </summary>
    public static class Modal
    {
        public static List<string> Seen = new List<string>();
        private static Queue<Func<Form, DialogResult>> m_Answers = new Queue<Func<Form, DialogResult>>();
        private static readonly List<Form> m_Answering = new List<Form>();
        private static readonly List<string> m_Failures = new List<string>();
        private static Timer m_Timer;

        public static void Answer(params Func<Form, DialogResult>[] answers)
        {
            m_Answers = new Queue<Func<Form, DialogResult>>(answers);
            Seen = new List<string>();
            if (m_Timer == null)
            {
                m_Timer = new Timer { Interval = 50 };
                m_Timer.Tick += (s, e) => AnswerTopWindow();
                m_Timer.Start();
            }
        }

        /// <summary>
        /// Answers the top modal window. The answer runs after this tick, since Mono's timer does
        /// not tick while its handler runs, and an answer may open the next window.
        /// </summary>
        private static void AnswerTopWindow()
        {
            Form form = OpenForms().LastOrDefault(f => f.Modal && f.Visible && !f.InvokeRequired);
            if (form == null || m_Answering.Contains(form))
            {
                return;
            }
            string seen = form.Text + "|" + string.Join("|", AllControls(form).Select(c => c.Text)) + "|" + string.Join("|", Texts(form));
            Seen.Add(seen);
            if (m_Answers.Count == 0)
            {
                m_Failures.Add("No answer expected the window " + seen);
                form.DialogResult = DialogResult.Cancel;
                return;
            }
            Func<Form, DialogResult> answer = m_Answers.Dequeue();
            m_Answering.Add(form);
            form.BeginInvoke(new MethodInvoker(() =>
            {
                DialogResult result = DialogResult.Cancel;
                try
                {
                    result = answer(form);
                }
                catch (Exception ex)
                {
                    m_Failures.Add("The answer to the window " + seen + " failed: " + ex.Message);
                }
                m_Answering.Remove(form);
                form.DialogResult = result;
            }));
        }

        /// <summary>
        /// Stops answering. Fails when a window came that no answer expected, an answer failed or
        /// an expected window did not come.
        /// </summary>
        public static void Check()
        {
            if (m_Timer != null)
            {
                m_Timer.Dispose();
                m_Timer = null;
            }
            if (m_Answers.Count > 0)
            {
                m_Failures.Add(m_Answers.Count + " expected window(s) did not come");
            }
            string failures = string.Join("; ", m_Failures);
            m_Failures.Clear();
            m_Answers.Clear();
            Xunit.Assert.True(failures.Length == 0, failures);
        }

        /// <summary>
        /// Closes the message that a command shows on its own thread once it has ended. The command
        /// polls the server every 5 seconds, and a busy machine adds to that.
        /// </summary>
        public static void CloseMessageOfCommand()
        {
            Form message = null;
            Xunit.Assert.True(System.Threading.SpinWait.SpinUntil(() => (message = OpenForms().FirstOrDefault(form => form.Modal && form.InvokeRequired)) != null, 30000));
            message.BeginInvoke(new MethodInvoker(() => message.DialogResult = DialogResult.OK));
            Xunit.Assert.True(System.Threading.SpinWait.SpinUntil(() => !OpenForms().Contains(message), 10000));
        }

        /// <summary>
        /// A copy of the open windows. A command's thread may open or close one meanwhile, which
        /// breaks the copy, so it is then taken again.
        /// </summary>
        public static List<Form> OpenForms()
        {
            while (true)
            {
                try
                {
                    return Application.OpenForms.OfType<Form>().ToList();
                }
                catch (InvalidOperationException)
                {
                }
            }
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
