/*
 * Tests the commands that ExecutionManager runs from the menu: new method, method templates,
 * offline injection, vial choice, sending a method, syringe exchange, the status monitor and
 * custom scripts. Each test builds a Host and queues its dialog answers with Modal.Answer before
 * the command that opens the dialogs. Some answers fill in or click controls inside the dialog. An
 * answer runs while its dialog is still open, so it can also record state during the command.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Definitions;
using Brimerel.TriPlusII.Views;
using Xunit;

namespace Brimerel.TriPlusII.Tests
{
    public class MoreJobTests
    {
        /// <summary>
        /// Buttons are matched by caption with '&amp;' removed, so "E&amp;xchange Done" matches
        /// "Exchange Done". First throws if no button matches.
        /// </summary>
        private static void Click(Control dialog, string text)
        {
            Modal.AllControls(dialog).OfType<Button>().First(button => button.Text.Replace("&", "") == text).PerformClick();
        }

        [Fact]
        public void MenuNewAsksBeforeReplacingTheMethod()
        {
            using (Host host = new Host())
            {
                // The new method makes ID_NEW ask before discarding it. Answering No keeps Fiber,
                // and Yes resets the mode to Undefined.
                host.NewMethod("Fiber");
                Modal.Answer(box => DialogResult.No);
                host.Manager.ExecutionManager.ExecuteCommand((uint)eMenuCommandID.ID_NEW);
                Assert.Equal(eWorkingMode.Fiber, host.Editor.GetCurrentWorkingMode());
                Assert.Contains(Modal.Seen, text => text.Contains("unsaved changes lost"));

                Modal.Answer(box => DialogResult.Yes);
                host.Manager.ExecutionManager.ExecuteCommand((uint)eMenuCommandID.ID_NEW);
                Assert.Equal(eWorkingMode.Undefined, host.Editor.GetCurrentWorkingMode());
            }
        }

        [Fact]
        public void TemplateSavedForAModeIsOfferedWhenLoadingInThatMode()
        {
            using (Host host = new Host())
            {
                // A GUID-based name keeps this template apart from those left by other runs.
                string name = "t" + Guid.NewGuid().ToString("N");
                string[] offered = null;
                host.NewMethod("Headspace");
                Screen.Edit(host.Window, "IncubationTime", "42");
                Modal.Answer(dialog =>
                {
                    Modal.Find<TextBox>(dialog).Text = name;
                    return DialogResult.OK;
                });
                // SaveMethodTemplate asks for a name in its dialog, and the queued answer types
                // the unique name. The saved value is 42.
                host.Editor.SaveMethodTemplate();
                Screen.Edit(host.Window, "IncubationTime", "5");

                // After the edit to 5, the template is picked by its name in the list. Loading it
                // must bring back 42.
                Modal.Answer(dialog =>
                {
                    ListView list = Modal.Find<ListView>(dialog);
                    list.Items.Cast<ListViewItem>().First(item => item.Text == name).Selected = true;
                    return DialogResult.OK;
                });
                Assert.True(host.Editor.LoadMethodTemplate(true, false));
                Assert.Equal("42", host.Editor.UIMethodData.GetValue("IncubationTime"));

                // With the second argument true, the list offered holds only "Standard" and not
                // the saved template. Cancelling makes the load return false.
                Modal.Answer(dialog =>
                {
                    offered = Modal.Find<ListView>(dialog).Items.Cast<ListViewItem>().Select(item => item.Text).ToArray();
                    return DialogResult.Cancel;
                });
                Assert.False(host.Editor.LoadMethodTemplate(true, true));
                Assert.Equal(new[] { "Standard" }, offered);
                // The template is stored in a per-mode folder under the local application data.
                // Deleting it keeps runs from leaving files behind.
                File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brimerel", "TriPlusII", "Templates", "Headspace", name + ".asm"));
            }
        }

        [Fact]
        public void InjectionSendsTheEditedMethodWithTheChosenVials()
        {
            using (Host host = new Host())
            {
                host.NewMethod("Syringe");
                Screen.Edit(host.Window, "PostWashSolventA", "4");
                CommandParameters injection = new CommandParameters();
                Modal.Answer(dialog =>
                {
                    CheckedListBox vials = Modal.Find<CheckedListBox>(dialog);
                    // Indices are zero-based but vials are numbered from 1, so checking items 2
                    // and 4 yields Tray1:3 and Tray1:5.
                    vials.SetItemChecked(2, true);
                    vials.SetItemChecked(4, true);
                    return DialogResult.OK;
                });

                // The command carries the edited method: its mode as the method name, and the
                // edited PostWashSolventA of 4.
                Assert.True(host.Manager.ExecutionManager.PrepareInjectOfflineSample(ref injection, host.Server.GetModuleConfiguration(), true, true));
                Assert.Equal(new[] { "Tray1:3", "Tray1:5" }, injection.Vials);
                Assert.Equal("Syringe", injection.MethodName);
                Assert.Equal("4", injection.GetMethodParameters()["PostWashSolventA"].Value);
            }
        }

        [Fact]
        public void HostChoosesVialsFromTheModuleConfiguration()
        {
            using (Host host = new Host())
            {
                string[] vials;
                int[] numbers;
                Modal.Answer(dialog =>
                {
                    ComboBox trays = Modal.Find<ComboBox>(dialog);
                    // The tray is picked by its displayed text. Checking index 9 then gives vial
                    // "Tray2:10" and the number 10.
                    trays.SelectedItem = trays.Items.Cast<object>().First(tray => tray.ToString().Contains("Tray2"));
                    Modal.Find<CheckedListBox>(dialog).SetItemChecked(9, true);
                    return DialogResult.OK;
                });

                // VisualizeList returns 0 when the dialog is confirmed, with the chosen vials and
                // their numbers.
                Assert.Equal(0u, host.Editor.VisualizeList(out vials, out numbers));
                Assert.Equal(new[] { "Tray2:10" }, vials);
                Assert.Equal(new[] { 10 }, numbers);
            }
        }

        [Fact]
        public void MethodIsSentToTheInstrument()
        {
            using (Host host = new Host())
            {
                host.NewMethod("IT_EX");
                Screen.Edit(host.Window, "ExtractionStrokes", "33");

                // ID_RUNMETHOD sends the editor's method, and the server records its name and
                // parameters.
                host.Manager.ExecutionManager.ExecuteCommand((uint)eMenuCommandID.ID_RUNMETHOD);

                Assert.Equal("IT_EX", host.Server.DownloadedMethodName);
                Assert.Equal("33", host.Server.DownloadedMethodParameters["ExtractionStrokes"]);
            }
        }

        [Fact]
        public void SyringeExchangeHoldsTheMaintenanceLockAndInstallsTheNewSyringe()
        {
            using (Host host = new Host())
            {
                bool lockedDuringExchange = false;
                host.Editor.UserName = "ben";
                Modal.Answer(dialog =>
                {
                    // This answer runs while the exchange dialog is open, so it can see that the
                    // maintenance lock is held during the exchange.
                    lockedDuringExchange = host.Server.IsVirtualTerminalConnected();
                    Modal.Find<TextBox>(dialog).Text = "Syringe250";
                    Click(dialog, "Exchange Done");
                    return DialogResult.OK;
                });
                host.Manager.ExecutionManager.ExecuteCommand((uint)eMenuCommandID.ID_SYRINGEEXCHANGE);

                Assert.True(lockedDuringExchange);
                // After the exchange the lock is released. The ID entered becomes the only syringe
                // module, and the user is recorded.
                Assert.False(host.Server.IsVirtualTerminalConnected());
                Assert.Equal("Syringe250", host.Server.Modules.GetModules(ModuleData.Syringe).Single().ID);
                Assert.Equal("ben", host.Server.SyringeExchangeUser);

                // If the lock is already held, the command only shows a message and does not open
                // the exchange dialog.
                host.Server.SetVirtualTerminalConnected(true);
                Modal.Answer(box => DialogResult.OK);
                host.Manager.ExecutionManager.ExecuteCommand((uint)eMenuCommandID.ID_SYRINGEEXCHANGE);
                Assert.Contains(Modal.Seen, text => text.Contains("maintenance lock is held"));
            }
        }

        [Fact]
        public void StatusMonitorShowsTheInstrumentStatusWhileOpen()
        {
            using (Host host = new Host())
            {
                // The monitor is not modal, so the command returns at once and the form is found
                // among the open windows.
                host.Manager.ExecutionManager.ExecuteCommand((uint)eMenuCommandID.ID_STATUSMONITOR);
                StatusMonitorDialog2 monitor = Modal.OpenForms().OfType<StatusMonitorDialog2>().Single();
                host.Server.LastError = "Vial not found";
                // The monitor refreshes on its own, so messages are pumped until a label shows the
                // server's error, for up to 10 seconds.
                Assert.True(SpinWait.SpinUntil(() =>
                {
                    Application.DoEvents();
                    return Modal.AllControls(monitor).Any(label => label.Text == "Vial not found");
                }, 10000));
                monitor.Close();

                // When the server is not alive, the command shows an error instead of opening the
                // monitor.
                host.Server.IsAlive = false;
                Modal.Answer(box => DialogResult.OK);
                host.Manager.ExecutionManager.ExecuteCommand((uint)eMenuCommandID.ID_STATUSMONITOR);
                Assert.Contains(Modal.Seen, text => text.Contains("status monitor cannot be opened"));
            }
        }

        [Fact]
        public void CustomScriptFileFromTheMenuBecomesACustomMethod()
        {
            using (Host host = new Host())
            {
                string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cyc");
                // The script file has Script, Description and Param lines. The test expects the
                // field after the label, 2 for Volume, to become the value.
                File.WriteAllText(file, "Script=Twice\nDescription=Injects twice\nParam.SampleIndex=Vial;1;1;54\nParam.Volume=Volume;2;0.1;10;µL\n");
                // The first answer says Yes to a question. The second fills the file dialog by
                // typing the path into its editable combo box and clicking Open.
                Modal.Answer(box => DialogResult.Yes, dialog =>
                {
                    Modal.AllControls(dialog).OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                    Click(dialog, "Open");
                    return DialogResult.OK;
                });

                host.Manager.ExecutionManager.ExecuteCommand((uint)eMenuCommandID.ID_LOAD_CUSTOM);

                TriPlusIIMethodData method = host.Editor.UIMethodData;
                Assert.Equal(eWorkingMode.Custom, method.WorkingMode);
                Assert.Equal("Twice", method.GetScripName());
                Assert.Equal("Injects twice", method.MethodDescription);
                Assert.Equal("2", method.GetMethodParameters()["Volume"].Value);
                // A custom method shows only the CustomMethod tab.
                Assert.Equal(new[] { "CustomMethod" }, Screen.Tabs(host.Window));
            }
        }
    }
}
