/*
 * Tests the parts of the plug-in the host window uses: the in-place menu, the editor placed into
 * the host window, printing, the terminal and 3D viewer windows, and the availability check. The
 * windows opened by the terminal and viewer commands are found by title through Modal.OpenForms.
 * They are closed through BeginInvoke, on the thread that owns them.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Definitions;
using Brimerel.TriPlusII.Managers;
using Brimerel.TriPlusII.Utilities;
using Xunit;

namespace Brimerel.TriPlusII.Tests
{
    public class OutsideTests
    {
        private static string[] MenuItems(Host host)
        {
            // GetInPlaceMenu returns a window handle, and Control.FromHandle turns it back into
            // the ContextMenuStrip. Each item becomes "Text=Tag", with separators written as "-".
            ContextMenuStrip menu = (ContextMenuStrip)Control.FromHandle(host.Manager.ExecutionManager.GetInPlaceMenu(host.Manager.ConfigurationData));
            return menu.Items.Cast<ToolStripItem>().Select(item => item is ToolStripSeparator ? "-" : item.Text + "=" + item.Tag).ToArray();
        }

        [Fact]
        public void InstrumentMenuListsTheCommandsOfTheDevice()
        {
            // Types 0 and 1 build different menus. Type 1 lists the LC syringe exchange command
            // and no fiber conditioning.
            using (Host rsh = new Host(0))
            using (Host ls = new Host(1))
            {
                string[] rshItems = MenuItems(rsh);
                string[] lsItems = MenuItems(ls);

                Assert.Equal("New Method=" + (uint)eMenuCommandID.ID_NEW, rshItems[0]);
                Assert.Contains("Fiber Conditioning...=" + (uint)eMenuCommandID.ID_FIBER_CONDITIONING, rshItems);
                Assert.Contains("Syringe Exchange...=" + (uint)eMenuCommandID.ID_SYRINGEEXCHANGE, rshItems);
                Assert.DoesNotContain("Fiber Conditioning...=" + (uint)eMenuCommandID.ID_FIBER_CONDITIONING, lsItems);
                Assert.Contains("Syringe Exchange...=" + (uint)eMenuCommandID.ID_LC_SYRINGEEXCHANGE, lsItems);
                // The type 0 menu holds five separators.
                Assert.Equal(5, rshItems.Count(item => item == "-"));
            }
        }

        [Fact]
        public void EditorIsPutIntoTheHostWindowAndGetsItsKeys()
        {
            using (Host host = new Host())
            {
                Assert.Same(host.Window, host.Editor.MethodEditorView.Parent);

                // 0x0200 is the Windows mouse-move message, and CompPreTranslate does not take it.
                // 0x0100 is key-down, and for Tab its result equals the view's own
                // PreProcessMessage.
                Message mouse = Message.Create(host.Window.Handle, 0x0200, IntPtr.Zero, IntPtr.Zero);
                Assert.False(host.Editor.CompPreTranslate(ref mouse));
                Message tab = Message.Create(host.Editor.MethodEditorView.Handle, 0x0100, (IntPtr)Keys.Tab, IntPtr.Zero);
                Assert.Equal(host.Editor.MethodEditorView.PreProcessMessage(ref tab), host.Editor.CompPreTranslate(ref tab));
            }
        }

        [Fact]
        public void PrintDrawsTheMethodLinesIntoThePage()
        {
            using (Host host = new Host())
            {
                host.NewMethod("Syringe");
                // A syringe method fits on one page, so page 1 is the whole method.
                Assert.Equal(1, host.Editor.PageCount());
                Bitmap page = new Bitmap(600, 900);
                using (Graphics graphics = Graphics.FromImage(page))
                {
                    graphics.Clear(Color.White);
                    IntPtr hdc = graphics.GetHdc();
                    Rectangle rect = new Rectangle(20, 20, 560, 860);
                    host.Editor.Print(hdc, ref rect, 1);
                    graphics.ReleaseHdc(hdc);
                }

                // A row counts as inked if any pixel in columns 20 to 319 is darker than half
                // brightness. Text is expected near the top and in rows 300 to 399, and none in
                // rows 700 to 849.
                Func<int, bool> inked = y => Enumerable.Range(20, 300).Any(x => page.GetPixel(x, y).GetBrightness() < 0.5f);
                Assert.Contains(Enumerable.Range(20, 15), y => inked(y));
                Assert.Contains(Enumerable.Range(300, 100), y => inked(y));
                Assert.DoesNotContain(Enumerable.Range(700, 150), y => inked(y));
            }
        }

        [Fact]
        public void VirtualTerminalTakesTheMaintenanceLockAndOpensOnce()
        {
            using (Host host = new Host())
            {
                // The terminal opens on its own thread and takes the maintenance lock. Running the
                // command again within half a second must not open a second window.
                host.Manager.ExecutionManager.ExecuteCommand((uint)eMenuCommandID.ID_TERMINAL);
                Form terminal = WaitForWindow("Terminal");
                Assert.True(host.Server.IsVirtualTerminalConnected());
                host.Manager.ExecutionManager.ExecuteCommand((uint)eMenuCommandID.ID_TERMINAL);
                Thread.Sleep(500);
                Assert.Single(Windows("Terminal"));

                terminal.BeginInvoke(new MethodInvoker(terminal.Close));
                // Closing must clear the terminal thread field, release the lock and remove the
                // window. The test waits up to 10 seconds for all three.
                Assert.True(SpinWait.SpinUntil(() => UIUtility.m_ShowTerminalAppThread == null && !host.Server.IsVirtualTerminalConnected() && Windows("Terminal").Length == 0, 10000));

                // The read-only terminal opens without taking the lock.
                host.Manager.ExecutionManager.ExecuteCommand((uint)eMenuCommandID.ID_VT_READONLY);
                terminal = WaitForWindow("Terminal");
                Assert.False(host.Server.IsVirtualTerminalConnected());
                terminal.BeginInvoke(new MethodInvoker(terminal.Close));
            }
        }

        [Fact]
        public void SamplerViewOpensOnce()
        {
            using (Host host = new Host())
            {
                host.Manager.ExecutionManager.ExecuteCommand((uint)eMenuCommandID.ID_SAMPLERVIEW);
                host.Manager.ExecutionManager.ExecuteCommand((uint)eMenuCommandID.ID_SAMPLERVIEW);

                Form viewer = WaitForWindow("3DViewer");
                Assert.Single(Windows("3DViewer"));
                viewer.BeginInvoke(new MethodInvoker(viewer.Close));
            }
        }

        [Fact]
        public void AvailabilityNeedsTheInstrumentToAnswerOnItsPort()
        {
            // Port 0 lets the system choose a free port. The second listener is started and
            // stopped only to get a port on which nothing listens.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int open = ((IPEndPoint)listener.LocalEndpoint).Port;
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            try
            {
                using (Host host = new Host())
                {
                    AppEnvironment environment = host.Manager.AppEnvironment;
                    TriPlusIIConfigurationData config = new TriPlusIIConfigurationData { IPAddress = IPAddress.Loopback, TCPPort = open, InstrumentMode = eInstrumentMode.Standard };
                    VirtualInstrumentManager link = host.Manager.VirtualInstrumentManager;

                    Assert.True(UIUtility.CheckAvailability(environment, config, link));
                    Assert.True(UIUtility.CheckAvailability(environment, config, null));
                    host.Server.IsAlive = false;
                    // With the port open, the check passes both with the link and with null, and
                    // still passes after the server stops being alive.
                    Assert.True(UIUtility.CheckAvailability(environment, config, link));

                    config.TCPPort = closedPort;
                    Assert.False(UIUtility.CheckAvailability(environment, config, link));
                    Assert.False(UIUtility.CheckAvailability(environment, config, null));
                    config.InstrumentMode = eInstrumentMode.Genesis;
                    config.TCPPort = open;
                    // Genesis mode fails even on the open port.
                    Assert.False(UIUtility.CheckAvailability(environment, config, link));
                }
            }
            finally
            {
                // The listener is stopped even if an assertion fails, so its port is freed.
                listener.Stop();
            }
        }

        /// <summary>
        /// Titles are matched by prefix, so a window whose title has text after the name still
        /// counts.
        /// </summary>
        private static Form[] Windows(string title)
        {
            return Modal.OpenForms().Where(form => form.Text.StartsWith(title)).ToArray();
        }

        /// <summary>
        /// Messages are pumped while polling, so the window can open. Asserts if none appears
        /// within 10 seconds.
        /// </summary>
        private static Form WaitForWindow(string title)
        {
            Form window = null;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                Application.DoEvents();
                window = Windows(title).FirstOrDefault();
                return window != null;
            }, 10000));
            return window;
        }
    }
}
