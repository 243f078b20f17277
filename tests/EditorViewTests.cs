/*
 * Drives the method editor through its window the way a user would. Each test builds its own Host,
 * picks a working mode or method, and sets fields by id through Screen. It then checks the pages
 * shown, the saved or modified state, and the message-box texts that Modal recorded in Seen.
 * Replies to dialogs are registered with Modal.Answer before the call that opens them, because the
 * modal boxes would otherwise wait for input. Every Host lives in a using block, so one test's
 * editor, window and server object are not carried into the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Definitions;
using Brimerel.TriPlusII.Utilities;
using Brimerel.TriPlusII.Views;
using Xunit;

namespace Brimerel.TriPlusII.Tests
{
    public class EditorViewTests
    {
        [Fact]
        public void NewMethodOffersTheModesAndEachModeShowsItsPages()
        {
            using (Host host = new Host())
            {
                // A fresh editor shows only the module-selection page until a working mode is
                // chosen.
                Assert.Equal(new[] { "SelectModules" }, Screen.Tabs(host.Window));

                // The combo's second entry, confirmed with the first button on the window, is
                // expected to put the editor into Headspace mode with its five pages.
                Modal.Find<ComboBox>(host.Window).SelectedIndex = 1;
                Modal.AllControls(host.Window).OfType<Button>().First().PerformClick();

                Assert.Equal(eWorkingMode.Headspace, host.Editor.GetCurrentWorkingMode());
                Assert.Equal(new[] { "HSMethodGeneral", "HSSyringe", "HSWashes", "HSSync", "HSAdvanced" }, Screen.Tabs(host.Window));
                // Starting an IT_EX method replaces the Headspace pages with the three ITEX pages,
                // so pages follow the current method rather than accumulating.
                host.NewMethod("IT_EX");
                Assert.Equal(new[] { "ITEXMethodGeneral", "ITEXSyringe", "ITEXSync" }, Screen.Tabs(host.Window));
            }
        }

        /// <summary>
        /// Each row gives the injection mode and the injector to enter on a Syringe method. It also
        /// gives the page ids expected as a comma list and the title expected on the Sync tab. The
        /// enrichment mode adds an Enrichment page, and the dual injector adds SecondInjectorPort.
        /// </summary>
        [Theory]
        [InlineData("InjectionMode_Standard", "SingleLiquid", "General,Washes,Sync,Advanced", "Sync")]
        [InlineData("InjectionMode_Enrichment", "SingleLiquid", "General,Washes,Sync,Enrichment,Advanced", "Sync")]
        [InlineData("InjectionMode_Solvent_Flush_Post", "DualLiquid_Xcalibur", "General,Washes,Sync,SecondInjectorPort,Advanced", "Sync / Solvent Flush")]
        [InlineData("InjectionMode_Internal_Standard_Double", "SingleLiquid", "General,Washes,Sync,Advanced", "Sync / Internal Standard")]
        public void InjectionModeAndInjectorDecideThePagesAndTheSyncTitle(string injectionMode, string injector, string pages, string syncTitle)
        {
            using (Host host = new Host())
            {
                host.NewMethod("Syringe");

                Screen.Edit(host.Window, "InjectionMode", injectionMode);
                Screen.Edit(host.Window, "InjectionType", injector);

                // The tabs are sorted by where each id first occurs in the pages string before
                // comparing, so only the set of pages is checked, not their TabControl order. For
                // "General,Washes,Sync,Advanced" the keys are 0, 8, 15 and 20. An id that is
                // missing from the list gets -1 and sorts first, which makes the comparison fail.
                Assert.Equal(pages.Split(','), Screen.Tabs(host.Window).OrderBy(id => pages.IndexOf(id)));
                Assert.Equal(syncTitle, Screen.Tab(host.Window, "Sync").Text);
                Assert.True(Modal.AllControls(host.Window).OfType<GroupBox>().First().Visible);
            }
        }

        [Fact]
        public void ValueOutOfRangeStopsTheSaveAndIsNamed()
        {
            using (Host host = new Host())
            {
                host.NewMethod("Syringe");
                // PostWashSolventA accepts 0 to 15, so 16 is one past the top of the range.
                Screen.Edit(host.Window, "PostWashSolventA", "16");
                string message = "";
                Modal.Answer(box => DialogResult.OK);

                // The editor should refuse the save and show exactly one box. Seen records it as
                // caption, button and message joined by '|', compared here with any trailing '|'
                // trimmed off.
                Assert.False(host.Manager.Save(false));
                Assert.Equal("TriPlus RSH|OK|Post-injection solvent washes: 16 is outside 0 to 15.", Modal.Seen.Single().TrimEnd('|'));
                // Neither the host's storage nor a template gets the method from before the edit.
                MemoryStorage storage = new MemoryStorage();
                // A fresh GUID name in the temp folder means no file can exist there before the
                // save, so File.Exists checks only what the save itself wrote.
                string template = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".asm");
                // Two OK replies are registered for the two save attempts that follow, each of
                // which is expected to show a box.
                Modal.Answer(box => DialogResult.OK, box => DialogResult.OK);
                // Saving into a storage must throw and leave it without streams, while saving to a
                // file path returns false and creates no file. Neither path may write the last
                // valid state.
                Assert.ThrowsAny<Exception>(() => host.Editor.Save(storage));
                Assert.Empty(storage.Streams);
                Assert.False(host.Editor.Save(template));
                Assert.False(File.Exists(template));
                // An empty field is a separate failure from an out-of-range one, and CanBeSaved
                // reports it through the message with the word "required".
                Screen.Edit(host.Window, "PostWashSolventA", "");
                Modal.Answer(box => DialogResult.OK);
                Assert.False(host.Editor.CanBeSaved(ref message));
                Assert.Contains("required", message);
            }
        }

        [Fact]
        public void ChangedValueMakesTheHostAskToSave()
        {
            using (Host host = new Host())
            {
                host.NewMethod("Fiber");
                // A method that was only created counts as unmodified, so QuerySave returns true
                // without showing a box.
                Assert.False(host.Editor.IsModified());
                Assert.True(host.Manager.QuerySave());

                Screen.Edit(host.Window, "ExtractionTime", "20");
                Assert.True(host.Editor.IsModified());
                // Once a value has changed, QuerySave asks "Save it?". Cancel makes it return
                // false so the host does not go on.
                Modal.Answer(box => DialogResult.Cancel);
                Assert.False(host.Manager.QuerySave());
                Assert.Contains(Modal.Seen, text => text.Contains("Save it?"));
                // Answering No lets QuerySave return true, with no save asserted.
                Modal.Answer(box => DialogResult.No);
                Assert.True(host.Manager.QuerySave());
            }
        }

        [Fact]
        public void StatusLineShowsTheServerStatusAndLastError()
        {
            using (Host host = new Host())
            {
                host.Server.LastError = "Tray missing";
                // UpdateStatus is called directly so the status strip picks up the LastError just
                // set on the server. The expected text is the status, then " - Last error: ", then
                // the error.
                host.Editor.MethodEditorView.UpdateStatus();

                StatusStrip status = Modal.Find<StatusStrip>(host.Window);
                Assert.Equal("Ready - Last error: Tray missing", status.Items[0].Text);
            }
        }

        [Fact]
        public void CooledTrayPageFollowsTheModulesChosenForTheMethod()
        {
            using (Host host = new Host())
            {
                host.NewMethod("Syringe");
                Assert.DoesNotContain("CoolTray", Screen.Tabs(host.Window));

                // The reply picks CooledTray1 in the first combo that offers it, then confirms the
                // module dialog that EditSamplerModule opens.
                Modal.Answer(dialog =>
                {
                    ComboBox primary = Modal.AllControls(dialog).OfType<ComboBox>().First(box => box.Items.Cast<object>().Any(item => item.ToString() == "CooledTray1"));
                    primary.SelectedItem = primary.Items.Cast<object>().First(item => item.ToString() == "CooledTray1");
                    return DialogResult.OK;
                });
                host.Editor.EditSamplerModule();

                // Choosing a cooled tray module adds the CoolTray page and stores the module as
                // the method's primary cooled tray.
                Assert.Contains("CoolTray", Screen.Tabs(host.Window));
                Assert.Equal("CooledTray1", host.Editor.UIMethodData.MethodObjects.PrimaryCooledTray_Module.ID);
            }
        }

        [Fact]
        public void InjectionVolumeAndSpeedComeFromTheHostAndTheSpeedDialog()
        {
            using (Host host = new Host())
            {
                host.NewMethod("Syringe");
                MethodEditorView view = host.Editor.MethodEditorView;

                // The first argument is expected back from GetSampleVolume as the volume, 4 here.
                view.SetLVIDataInfo(4, 25);
                Assert.Equal(4, view.GetSampleVolume());
                // The dialog opened by the Injection Volume button gets 7.5 typed into its
                // SampleVolume field. After OK, the volume and the first injector's depth mode
                // (Others) change.
                Modal.Answer(dialog =>
                {
                    Screen.Edit(dialog, "SampleVolume", "7.5");
                    return DialogResult.OK;
                });
                Modal.AllControls(host.Window).OfType<Button>().First(button => button.Text.StartsWith("Injection Volume")).PerformClick();

                Assert.Equal(7.5, view.GetSampleVolume());
                Assert.Equal(eInjectionDepthMode.Others, view.UIDataInfo.FirstInjectorData.InjectionDepthMode);
            }
        }

        [Fact]
        public void HostLayoutCallsAndTabChangesReachTheHost()
        {
            using (Host host = new Host())
            {
                host.NewMethod("Syringe");
                MethodEditorView view = host.Editor.MethodEditorView;
                TableLayoutPanel layout = Modal.Find<TableLayoutPanel>(host.Window);
                List<string> shown = new List<string>();
                // The handler keeps the tab id that the event carries in args.Data, so the list
                // shows how often and with what id the event fired.
                view.TabControlChanged += (sender, args) => shown.Add((string)args.Data);

                // Hiding the top label and the bottom panel is expected to set rows 0 and 2 of the
                // window's layout to zero height.
                view.SetLabelTopvisible(false);
                view.ShowBottomPanel(false);
                // Selecting the second tab must both change the current tab id and raise
                // TabControlChanged exactly once, with "Washes".
                Modal.Find<TabControl>(host.Window).SelectedIndex = 1;

                Assert.Equal(0, layout.RowStyles[0].Height);
                Assert.Equal(0, layout.RowStyles[2].Height);
                Assert.Equal("Washes", view.GetCurrentTabControlID());
                Assert.Equal(new[] { "Washes" }, shown);
            }
        }

        [Fact]
        public void CustomPageReadsTheScriptParametersFromTheInstrumentAndChecksTheirValues()
        {
            using (Host host = new Host())
            {
                // Each script line is Key=Value. Param.Volume gives the label Volume, the default
                // 1, the range 0.1 to 10 and the unit µL, as the later assertions show.
                string script = "Script=Twice\nDescription=Injects twice\nParam.Volume=Volume;1;0.1;10;µL\n";
                host.Editor.LoadCustomMethod(null, "Twice", "", script);
                // Loading the custom method alone defines no parameter values; they appear only
                // after the script is read.
                Assert.Empty(host.Editor.UIMethodData.MethodParameterValues);

                Modal.AllControls(host.Window).OfType<Button>().First(button => button.Text.StartsWith("Read Script")).PerformClick();

                TriPlusIIMethodData method = host.Editor.UIMethodData;
                Assert.Equal("Volume", method.MethodParameterValues.Single().Name);
                Assert.Equal("Injects twice", method.MethodDescription);
                Assert.Equal("1", method.GetMethodParameters()["Volume"].Value);

                // Cell 2 of the first grid row holds the Volume value. 20 is above the script's
                // maximum of 10, so the save must fail and name the range with its unit.
                Modal.Find<DataGridView>(host.Window).Rows[0].Cells[2].Value = "20";
                Modal.Answer(box => DialogResult.OK);
                Assert.False(host.Manager.Save(false));
                Assert.Contains("Volume: 20 is outside 0.1 to 10 µL.", Modal.Seen.Single());

                // The instrument going offline refreshes its data but keeps the user's edit.
                host.Server.IsAlive = false;
                // With the server reported offline, UpdateStatus refreshes the instrument data,
                // but the edited value 20 must remain in the method.
                host.Editor.MethodEditorView.UpdateStatus();
                Assert.Equal("20", host.Editor.UIMethodData.GetMethodParameters()["Volume"].Value);
            }
        }
    }
}
