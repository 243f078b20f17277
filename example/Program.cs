// The example host: plays the chromatography data system that loads the plug-in. It creates the
// managers, puts the method editor into its window, and offers a File menu and the plug-in's
// instrument menu. The instrument server is the in-process stand-in of stubs/InstrumentServer.
using System;
using System.Drawing;
using System.Windows.Forms;
using Brimerel.GCMS.Win32;
using Brimerel.TriPlusII.Common;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Definitions;
using Brimerel.TriPlusII.InstrumentServer;
using Brimerel.TriPlusII.Managers;

namespace ExampleHost
{
    public static class Program
    {
        /// <param name="args">The TriPlusType (0 or 1), 0 by default.</param>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // Only the first argument is read, and it is parsed as an integer. With no arguments
            // the type is 0, and it goes into the configuration the manager is given.
            Application.Run(new HostForm(args.Length > 0 ? int.Parse(args[0]) : 0));
        }
    }

    public class HostForm : Form
    {
        private readonly MethodViewManager m_Manager = new MethodViewManager();

        public HostForm(int triPlusType)
        {
            Text = "Example Host";
            ClientSize = new Size(800, 600);
            // Controls append an environment's InstID and then its ViewID to the names of the
            // events they raise. With both at 1, "EVENT_METHOD_EDITOR_NewMethod" becomes
            // "EVENT_METHOD_EDITOR_NewMethod11".
            m_Manager.AppEnvironment = new AppEnvironment { InstID = 1, ViewID = 1, InstanceID = 1 };
            m_Manager.ConfigurationData = new TriPlusIIConfigurationData { TriPlusType = triPlusType };
            m_Manager.VirInstService = new TriPlusIIServerStandIn();
            m_Manager.MethodEditorManager.AuditTrailID = eAuditTrailID.SaveMethodAs;
            m_Manager.MethodEditorManager.UserName = Environment.UserName;
            m_Manager.Initialize();

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem file = new ToolStripMenuItem("&File");
            // New runs only when QuerySave returns true; the same check guards the closing of the
            // form below.
            file.DropDownItems.Add("&New", null, (s, e) => { if (m_Manager.QuerySave()) { m_Manager.New(); } });
            file.DropDownItems.Add("&Open...", null, (s, e) => m_Manager.Open("", false, false));
            file.DropDownItems.Add("&Save", null, (s, e) => m_Manager.Save(false));
            file.DropDownItems.Add("Save &As...", null, (s, e) => m_Manager.Save(true));
            file.DropDownItems.Add("Print Pre&view", null, (s, e) => PrintPreview());
            file.DropDownItems.Add("E&xit", null, (s, e) => Close());
            menu.Items.Add(file);

            // The plug-in hands back its menu as a window handle. Control.FromHandle maps it to
            // the managed ContextMenuStrip that owns it in this process, and that menu then serves
            // as the drop-down of the instrument menu.
            ContextMenuStrip commands = (ContextMenuStrip)Control.FromHandle(m_Manager.ExecutionManager.GetInPlaceMenu(m_Manager.ConfigurationData));
            ToolStripMenuItem instrument = new ToolStripMenuItem(m_Manager.ExecutionManager.GetMenuString((uint)eMenuCommandID.ID_MENU));
            instrument.DropDown = commands;
            // Enabled states are recomputed each time the menu opens, for the editor's current
            // working mode. Only items whose Tag holds a uint command ID are touched, and such an
            // item is enabled only when its flags equal MF_ENABLED exactly.
            commands.Opening += (s, e) =>
            {
                foreach (ToolStripItem item in commands.Items)
                {
                    if (item.Tag is uint)
                    {
                        item.Enabled = m_Manager.ExecutionManager.GetMenuFlags((uint)item.Tag, m_Manager.MethodEditorManager.GetCurrentWorkingMode(), false) == (uint)User32.MenuFlags.MF_ENABLED;
                    }
                }
            };
            commands.ItemClicked += (s, e) =>
            {
                // The drop-down closes first, so that no dialog of the command opens under it.
                commands.Close();
                // The Tag is the command ID the plug-in put on the item, and it is passed back
                // unchanged.
                m_Manager.ExecutionManager.ExecuteCommand((uint)e.ClickedItem.Tag);
            };
            menu.Items.Add(instrument);

            // The panel is added before the menu strip, so the menu docks along the top and the
            // filled panel takes the rest.
            Panel editor = new Panel { Dock = DockStyle.Fill };
            Controls.Add(editor);
            Controls.Add(menu);
            MainMenuStrip = menu;
            // The editor is created inside the panel's native window; reading Handle creates that
            // window if it does not exist yet.
            m_Manager.MethodEditorManager.CreateVisual(editor.Handle);
            // A method is created once the editor exists, so the window opens with a method shown.
            m_Manager.New();
            // Closing is cancelled when QuerySave returns false. Exit calls Close, so it goes
            // through this check too.
            FormClosing += (s, e) => e.Cancel = !m_Manager.QuerySave();
        }

        /// <summary>
        /// Draws each page into a bitmap, since printing needs an installed printer.
        /// </summary>
        private void PrintPreview()
        {
            // PageCount is read only after Print has run; with zero pages no preview window opens.
            m_Manager.Print();
            int pageCount = m_Manager.MethodEditorManager.PageCount();
            if (pageCount == 0)
            {
                return;
            }
            Form preview = new Form { Text = "Print Preview", ClientSize = new Size(660, 700) };
            FlowLayoutPanel pages = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
            for (int page = 1; page <= pageCount; page++)
            {
                // Each page is a 620 by 880 bitmap. The rectangle at 40,40 of 540 by 800 leaves a
                // 40 pixel margin on every side (40 + 540 + 40 = 620, 40 + 800 + 40 = 880).
                Bitmap bitmap = new Bitmap(620, 880);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    // The white fill is done before the device context is taken. While the device
                    // context is held, the Graphics is not drawn on, and it is released before the
                    // using block disposes the Graphics.
                    IntPtr hdc = graphics.GetHdc();
                    Rectangle rect = new Rectangle(40, 40, 540, 800);
                    m_Manager.MethodEditorManager.Print(hdc, ref rect, page);
                    graphics.ReleaseHdc(hdc);
                }
                pages.Controls.Add(new PictureBox { Image = bitmap, Size = bitmap.Size, BorderStyle = BorderStyle.FixedSingle });
            }
            preview.Controls.Add(pages);
            // The preview is modeless and owned by the host window.
            preview.Show(this);
        }
    }
}
