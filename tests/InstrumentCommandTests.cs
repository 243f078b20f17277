/*
 * Checks the execution manager's offline commands and menu entries against a Host whose server
 * module list the tests change. The Prepare methods fill a CommandParameters for one command. They
 * return false with a message box when the installed modules cannot run it. ExecuteCommand runs a
 * command by its menu id, while GetMenuFlags and GetMenuString give the state and caption of a
 * menu entry. Dialog replies are registered with Modal.Answer before each call that opens a box.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Brimerel.GCMS.Win32;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Definitions;
using Brimerel.TriPlusII.Managers;
using Xunit;

namespace Brimerel.TriPlusII.Tests
{
    public class InstrumentCommandTests
    {
        /// <summary>
        /// RemoveAll deletes every module of that kind. The fiber test therefore removes SPME and
        /// SPMEArrow separately so that no fiber of either kind remains.
        /// </summary>
        private static void Remove(Host host, string kind)
        {
            host.Server.Modules.Modules.RemoveAll(module => module.Kind == kind);
        }

        [Fact]
        public void SyringeWashTakesTheWashOfTheInstalledSyringeType()
        {
            using (Host host = new Host())
            {
                CommandParameters wash = new CommandParameters();
                Modal.Answer(dialog => DialogResult.OK);
                // The command takes the installed syringe's wash, with 3 cycles by default.
                Assert.True(host.Manager.ExecutionManager.PrepareStartSyringeOfflineCleanCycle(ref wash));
                Assert.Equal("Cmd_Syringe_Wash", wash.MethodName);
                Assert.Equal("3", wash.GetMethodParameters()["cycles"].Value);

                // The same CommandParameters is passed again by ref. After the installed syringe
                // is switched to Headspace, the command name has to change to the headspace wash.
                host.Server.Modules.GetModules(ModuleData.Syringe)[0].Type = eSyringeType.Headspace;
                Modal.Answer(dialog => DialogResult.OK);
                Assert.True(host.Manager.ExecutionManager.PrepareStartSyringeOfflineCleanCycle(ref wash));
                Assert.Equal("Cmd_Headspace_Syringe_Wash", wash.MethodName);
            }
        }

        [Fact]
        public void FiberConditioningNeedsAConditioningStationAndAFiber()
        {
            using (Host host = new Host())
            {
                CommandParameters conditioning = new CommandParameters();
                Modal.Answer(dialog => DialogResult.OK);
                Assert.True(host.Manager.ExecutionManager.PrepareStartFiberConditioningCycleOffline(ref conditioning));
                Assert.Equal("Cmd_Fiber_Conditioning", conditioning.MethodName);
                // Keys are sorted before comparing, so only the presence of temperature and time
                // is checked, not their order.
                Assert.Equal(new[] { "temperature", "time" }, conditioning.GetMethodParameters().Keys.OrderBy(k => k));

                Remove(host, ModuleData.SPME);
                Remove(host, ModuleData.SPMEArrow);
                Modal.Answer(box => DialogResult.OK);
                // With no fiber module left, Prepare refuses the command and the box names the
                // missing station.
                Assert.False(host.Manager.ExecutionManager.PrepareStartFiberConditioningCycleOffline(ref conditioning));
                Assert.Contains(Modal.Seen, text => text.Contains("needs a conditioning station"));
            }
        }

        [Fact]
        public void ItexConditioningNeedsItex()
        {
            using (Host host = new Host())
            {
                CommandParameters conditioning = new CommandParameters();
                Modal.Answer(dialog => DialogResult.OK);
                Assert.True(host.Manager.ExecutionManager.PrepareStartITEXConditioning(ref conditioning));
                Assert.Equal("Cmd_ITEX_Conditioning", conditioning.MethodName);

                Remove(host, ModuleData.ITEX);
                Modal.Answer(box => DialogResult.OK);
                // Without an ITEX module, ITEX conditioning is refused with its own message.
                Assert.False(host.Manager.ExecutionManager.PrepareStartITEXConditioning(ref conditioning));
                Assert.Contains(Modal.Seen, text => text.Contains("needs an ITEX tool"));
            }
        }

        [Fact]
        public void BarcodeReadSendsTheToolAsMethodParameterAndReportsTheBarcode()
        {
            using (Host host = new Host())
            {
                // A 100 ms run keeps the barcode read short, well inside the 15-second wait below.
                host.Server.RunMilliseconds = 100;
                CommandParameters read = new CommandParameters();
                Modal.Answer(dialog => DialogResult.OK);
                // The tool goes into the method parameters, while tray and vial go into the sample
                // parameters.
                Assert.True(host.Manager.ExecutionManager.PrepareReadBarCode(ref read));
                Assert.Equal(new[] { "tool" }, read.GetMethodParameters().Keys);
                Assert.Equal(new[] { "tray", "vial" }, read.GetSampleParameters().Keys.OrderBy(k => k));

                string barcode = null;
                // The handler stores the barcode and sets the event, so the test can block until
                // the read reports its end. WaitOne fails the test if that takes over 15000 ms.
                ManualResetEvent finished = new ManualResetEvent(false);
                host.Manager.ExecutionManager.BarcodeReadFinished += (sender, args) =>
                {
                    barcode = (string)args.Data;
                    finished.Set();
                };
                Modal.Answer(dialog => DialogResult.OK);
                Assert.True(host.Manager.ExecutionManager.ExecuteCommand((uint)eMenuCommandID.ID_BARCODE));
                Assert.True(finished.WaitOne(15000));
                Assert.Contains("Tray1", barcode);
                Modal.CloseMessageOfCommand();

                Remove(host, ModuleData.BarcodeReader);
                Modal.Answer(box => DialogResult.OK);
                // Once the barcode reader is removed, Prepare returns false and the box says there
                // is no reader.
                Assert.False(host.Manager.ExecutionManager.PrepareReadBarCode(ref read));
                Assert.Contains(Modal.Seen, text => text.Contains("no barcode reader"));
            }
        }

        [Fact]
        public void SecondCommandWhileOneRunsIsRefused()
        {
            using (Host host = new Host())
            {
                // A one-minute run keeps the first wash going while the second one is sent.
                host.Server.RunMilliseconds = 60000;
                Modal.Answer(dialog => DialogResult.OK);
                Assert.True(host.Manager.ExecutionManager.ExecuteCommand((uint)eMenuCommandID.ID_SYRINGEWASH));

                Modal.Answer(box => DialogResult.OK);
                // A second command during a run is refused with a box, while ID_STOP is still
                // accepted.
                Assert.False(host.Manager.ExecutionManager.ExecuteCommand((uint)eMenuCommandID.ID_SYRINGEWASH));
                Assert.Contains(Modal.Seen, text => text.Contains("another command is running"));
                Assert.True(host.Manager.ExecutionManager.ExecuteCommand((uint)eMenuCommandID.ID_STOP));
                Modal.CloseMessageOfCommand();
            }
        }

        [Fact]
        public void TrayConfigurationIsWrittenBackOnOk()
        {
            using (Host host = new Host())
            {
                Modal.Answer(dialog =>
                {
                    DataGridView grid = Modal.Find<DataGridView>(dialog);
                    DataGridViewRow tray = grid.Rows.Cast<DataGridViewRow>().First(row => "Tray2".Equals(row.Cells[0].Value));
                    // Cell values may be null or not strings, so each is compared through
                    // ToString. The cell showing 54 on Tray2's row becomes 96.
                    tray.Cells.Cast<DataGridViewCell>().First(cell => "54".Equals(cell.Value == null ? null : cell.Value.ToString())).Value = "96";
                    return DialogResult.OK;
                });
                host.Manager.ExecutionManager.ExecuteCommand((uint)eMenuCommandID.ID_TRAY_CONFIGURATION);

                // After OK, the new capacity is expected on the server's Tray2 module.
                Assert.Equal(96, host.Server.Modules.Modules.First(module => module.ID == "Tray2").Capacity);
            }
        }

        [Fact]
        public void MenuFlagsFollowModeAndOnlineState()
        {
            using (Host host = new Host())
            {
                MethodExecutionManager commands = host.Manager.ExecutionManager;
                // MF_ENABLED, like MF_STRING, is 0. Equality with it therefore means no flag is
                // set, and any other value means the entry is disabled or marked in some way.
                uint enabled = (uint)User32.MenuFlags.MF_ENABLED;

                // Open works with no working mode but Save does not. Barcode is offered for
                // Syringe but not Custom, Inject works in Custom, and SamplerView is not enabled
                // when the last argument is true.
                Assert.Equal(enabled, commands.GetMenuFlags((uint)eMenuCommandID.ID_OPEN, eWorkingMode.Undefined, false));
                Assert.NotEqual(enabled, commands.GetMenuFlags((uint)eMenuCommandID.ID_SAVE, eWorkingMode.Undefined, false));
                Assert.Equal(enabled, commands.GetMenuFlags((uint)eMenuCommandID.ID_BARCODE, eWorkingMode.Syringe, false));
                Assert.NotEqual(enabled, commands.GetMenuFlags((uint)eMenuCommandID.ID_BARCODE, eWorkingMode.Custom, false));
                Assert.Equal(enabled, commands.GetMenuFlags((uint)eMenuCommandID.ID_INJECT, eWorkingMode.Custom, false));
                Assert.NotEqual(enabled, commands.GetMenuFlags((uint)eMenuCommandID.ID_SAMPLERVIEW, eWorkingMode.Syringe, true));
                // The 25 wash is enabled in LC mode and not in Syringe mode.
                Assert.Equal(enabled, commands.GetMenuFlags((uint)eMenuCommandID.ID_SYRINGEWASH25, eWorkingMode.LC, false));
                Assert.NotEqual(enabled, commands.GetMenuFlags((uint)eMenuCommandID.ID_SYRINGEWASH25, eWorkingMode.Syringe, false));

                // With the instrument offline, Inject is no longer enabled but New still is, so
                // entries that do not need the instrument stay available.
                host.Server.IsAlive = false;
                Assert.NotEqual(enabled, commands.GetMenuFlags((uint)eMenuCommandID.ID_INJECT, eWorkingMode.Syringe, false));
                Assert.Equal(enabled, commands.GetMenuFlags((uint)eMenuCommandID.ID_NEW, eWorkingMode.Syringe, false));
            }
        }

        [Fact]
        public void MenuCaptionNamesTheDeviceAndTheInstance()
        {
            // The constructor argument chooses the device: 0 gives the caption TriPlus RSH and 1
            // gives TriPlus 100 LS.
            using (Host rsh = new Host(0))
            using (Host ls = new Host(1))
            {
                Assert.Equal("TriPlus 100 LS", ls.Manager.ExecutionManager.GetMenuString((uint)eMenuCommandID.ID_MENU));
                Assert.Equal("TriPlus RSH", rsh.Manager.ExecutionManager.GetMenuString((uint)eMenuCommandID.ID_MENU));
                // A non-zero instance id is appended after '_', so instance 3 gives "TriPlus
                // RSH_3". Other ids such as Stop keep a plain caption.
                rsh.Manager.AppEnvironment.InstanceID = 3;
                Assert.Equal("TriPlus RSH_3", rsh.Manager.ExecutionManager.GetMenuString((uint)eMenuCommandID.ID_MENU));
                Assert.Equal("Stop", rsh.Manager.ExecutionManager.GetMenuString((uint)eMenuCommandID.ID_STOP));
            }
        }
    }
}
