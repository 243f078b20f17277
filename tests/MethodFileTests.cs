/*
 * Tests saving, reopening and auditing methods, and the text, pages, offline command values and
 * host storage built from them. Most tests build a Host, which joins the managers, the server and
 * the editor in a window. A test queues answers with Modal.Answer before the call that opens a
 * dialog, because the call blocks until the dialog closes. Disposing the Host runs Modal.Check,
 * which fails the test if a dialog came unanswered, an answer failed, or an expected dialog never
 * came.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Brimerel.TriPlusII.Common;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.Definitions;
using Xunit;

namespace Brimerel.TriPlusII.Tests
{
    public class MethodFileTests
    {
        /// <summary>
        /// The name is a GUID in "N" format with the extension added, so tests never share a file.
        /// Only the name is built; no file is created.
        /// </summary>
        private static string TempFile(string extension = ".asm")
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>
        /// The strings are read as name/value pairs, so the count must be even. For example, ("A",
        /// "7", "B", "2") sets A to 7 and B to 2.
        /// </summary>
        private static TriPlusIIMethodData Method(eWorkingMode mode, params string[] nameValues)
        {
            TriPlusIIMethodData method = new TriPlusIIMethodData { WorkingMode = mode };
            // The index steps by two, so nameValues[i] is always a name and nameValues[i + 1] is
            // its value.
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                method.SetValue(nameValues[i], nameValues[i + 1]);
            }
            return method;
        }

        [Fact]
        public void SavedMethodReopensWithItsValues()
        {
            using (Host host = new Host())
            {
                string file = TempFile();
                // The method, then the file name, are set before Save, because Save writes the
                // current method to the current FileName.
                host.Editor.MethodData = Method(eWorkingMode.Syringe, "PostWashSolventA", "7");
                host.Manager.FileName = file;
                Assert.True(host.Manager.Save(false));
                // Loading the file into an XmlDocument throws if it is not well-formed XML, which
                // fails the test.
                new XmlDocument().Load(file);
                // A file saved before declared UTF-16 for its UTF-8 bytes; it still opens.
                File.WriteAllText(file, File.ReadAllText(file).Replace("encoding=\"utf-8\"", "encoding=\"utf-16\""));

                // New resets the mode to Undefined. The values checked after Open can then only
                // have come from the file.
                host.Manager.New();
                Assert.Equal(eWorkingMode.Undefined, host.Editor.GetCurrentWorkingMode());
                Assert.True(host.Manager.Open(file, false, false));

                Assert.Equal(file, host.Manager.FileName);
                Assert.Equal(eWorkingMode.Syringe, host.Editor.GetCurrentWorkingMode());
                Assert.Equal("7", host.Editor.UIMethodData.GetValue("PostWashSolventA"));
                // A method that was just opened must count as unmodified. Otherwise the later Open
                // would ask about saving even before the edit below.
                Assert.False(host.Editor.IsModified());

                // Cancelling the question to save the edits opens nothing.
                Screen.Edit(host.Window, "PostWashSolventA", "8");
                // The edit marks the method modified, so Open first asks whether to save. The
                // Cancel answer must be queued before that question appears.
                Modal.Answer(box => DialogResult.Cancel);
                Assert.False(host.Manager.Open(file, false, false));
                // Open returned false, so the edited value 8 is still in the editor rather than
                // the 7 from the file.
                Assert.Equal("8", host.Editor.UIMethodData.GetValue("PostWashSolventA"));
            }
        }

        [Fact]
        public void FileThatIsNoMethodIsRefusedAndForgotten()
        {
            using (Host host = new Host())
            {
                string file = TempFile();
                File.WriteAllText(file, "not a method");
                // This OK closes the error message that Load shows. Without it, Modal.Check would
                // report an unanswered window.
                Modal.Answer(box => DialogResult.OK);

                Assert.False(host.Manager.Load(file, false, false));

                // Load clears the file name after refusing the file, so a later Save cannot
                // overwrite the bad file.
                Assert.Equal("", host.Manager.FileName);
                // Seen holds each answered window's title and texts joined with "|", so matching a
                // fragment of the message is enough.
                Assert.Contains(Modal.Seen, text => text.Contains("not a method and cannot be loaded"));
            }
        }

        [Fact]
        public void AuditTrailHoldsTheNewCommandThenEachChangedValueWithTheComment()
        {
            using (Host host = new Host())
            {
                string file = TempFile();
                // The first save passes its command and comment as arguments. No comment dialog is
                // expected, so no answer is queued.
                host.Editor.AuditTrailID = eAuditTrailID.SaveMethodAs;
                host.Editor.UserName = "anna";
                host.Editor.MethodData = Method(eWorkingMode.Syringe);
                Assert.True(host.Editor.SaveWithAuditTrail(file, "'New' command", "", "New method created"));

                // The assertions below expect this call to change three values: sample volume 1 to
                // 5, injection speed 10 to 20, and injection depth Standard to Others.
                host.Editor.MethodEditorView.SetLVIDataInfo(5, 20);
                // A save with an empty comment asks for one. The answer types it into the first
                // TextBox of that dialog.
                Modal.Answer(dialog =>
                {
                    Modal.Find<TextBox>(dialog).Text = "faster injection";
                    return DialogResult.OK;
                });
                Assert.True(host.Editor.SaveWithAuditTrail(file, "", "", ""));

                TriPlusIIMethodData saved = null;
                // LoadTemplate reads the file back on its own, so the check does not depend on
                // what the editor still holds.
                Assert.True(TriPlusIIMethodData.LoadTemplate(file, null, ref saved));
                List<AuditDataInfo> entries = saved.AuditTrailData.DataList;
                Assert.Equal("'New' command", entries[0].Parameter);
                Assert.Equal("New method created", entries[0].Comment);
                // Entry 0 is the 'New' command. The changed-value entries are sorted before
                // comparing, since their order is not asserted.
                Assert.Equal(new[] { "Injection depth: Standard -> Others", "Injection speed: 10 -> 20", "Sample volume: 1 -> 5" },
                    entries.Skip(1).Select(e => e.Parameter + ": " + e.OldValue + " -> " + e.NewValue).OrderBy(line => line));
                Assert.All(entries.Skip(1), e => Assert.Equal("faster injection", e.Comment));
                Assert.All(entries, e => Assert.Equal("anna", e.User));
            }
        }

        /// <summary>
        /// If the comment dialog is cancelled, SaveWithAuditTrail returns false and writes no file.
        /// </summary>
        [Fact]
        public void CancelledAuditCommentAbortsTheSave()
        {
            using (Host host = new Host())
            {
                string file = TempFile();
                host.Editor.AuditTrailID = eAuditTrailID.SaveMethodAs;
                host.Editor.MethodData = Method(eWorkingMode.Syringe);
                Modal.Answer(dialog => DialogResult.Cancel);

                Assert.False(host.Editor.SaveWithAuditTrail(file, "", "", ""));
                Assert.False(File.Exists(file));
            }
        }

        [Fact]
        public void AuditLinesListTheValuesChangedSinceTheSavedMethod()
        {
            TriPlusIIMethodData saved = Method(eWorkingMode.Fiber, "ExtractionTime", "10");
            TriPlusIIMethodData edited = Method(eWorkingMode.Fiber, "ExtractionTime", "12", "DesorptionTime", "2");
            List<AuditDataInfo> lines = null;

            // Only ExtractionTime differs, 10 to 12, and the count is 1. DesorptionTime, which is
            // set only on the edited method, is not counted.
            Assert.Equal(1, edited.GetAuditTotLines(saved, null, ref lines));
            Assert.Equal("Extraction time", lines[0].Parameter);
            Assert.Equal("12", lines[0].NewValue);
        }

        /// <summary>
        /// The method text has the parameter count plus 5 lines. 43 parameters give 48 lines, one
        /// page; 44 give 49 lines, two pages.
        /// </summary>
        [Theory]
        [InlineData(43, 1)]
        [InlineData(44, 2)]
        public void PageCountIsFortyEightLinesAPage(int parameterCount, int pages)
        {
            TriPlusIIMethodData method = new TriPlusIIMethodData { WorkingMode = eWorkingMode.Custom, MethodScriptName = "Long" };
            method.MethodParameterValues = Enumerable.Range(0, parameterCount).Select(i => new TriPlusIIParameterDefinition { Name = "P" + i, Value = "1" }).ToList();

            // The expected count is the 43 or 44 parameter lines plus five further lines.
            Assert.Equal(parameterCount + 5, method.GetMethodText().Count);
            Assert.Equal(pages, new Managers.MethodEditorManager().PageCount(method));
        }

        /// <summary>
        /// Each key names one offline command, and its parameters come back as name=value pairs in
        /// a fixed order. The values in each expected string that are not set on the method come
        /// from the command itself.
        /// </summary>
        [Theory]
        [InlineData("Offline_Command_Syringe_Wash", "cycles=5,solvent=A")]
        [InlineData("Offline_Command_Headspace_Syringe_Wash", "cycles=5,flush_time=30")]
        [InlineData("Offline_Command_Fiber_Conditioning", "time=10,temperature=250")]
        [InlineData("Offline_Command_ITEX_Conditioning", "time=10,temperature=250")]
        [InlineData("Offline_Command_Read_Barcode", "tray=Tray2,vial=1,tool=Liquid")]
        [InlineData("Offline_Command_LC_Injection_Port_Wash", "cycles=3")]
        public void OfflineCommandTakesTheValuesItsSectionNames(string key, string expected)
        {
            // OfflineWashCycles 5 shows up as cycles=5 in both wash commands, but the LC port wash
            // still gives cycles=3, so that command does not use this value. BarcodeTray becomes
            // tray=Tray2.
            TriPlusIIMethodData method = Method(eWorkingMode.Syringe, "OfflineWashCycles", "5", "BarcodeTray", "Tray2");

            IDictionary<string, DataValue> parameters = method.GetMethodParameters(key, null);

            // Joining keeps the order in which the parameters are enumerated, so the expected
            // strings fix that order too.
            Assert.Equal(expected, string.Join(",", parameters.Select(p => p.Key + "=" + p.Value.Value)));
        }

        [Fact]
        public void HostStorageHoldsTheMethodAndItsText()
        {
            using (Host host = new Host())
            {
                MemoryStorage storage = new MemoryStorage();
                host.Editor.MethodData = Method(eWorkingMode.Syringe, "SampleVolume", "2.5");

                // Without COM, releasing the storage throws after the streams are written.
                Assert.ThrowsAny<Exception>(() => host.Editor.Save(storage));
                // The MethodText stream holds the printable lines, with the value's unit appended.
                Assert.Contains("Sample volume: 2.5 µL", storage.Text("MethodText"));

                host.Manager.New();
                // Open reads the streams before it throws, so the value saved above is back in the
                // editor.
                Assert.ThrowsAny<Exception>(() => host.Editor.Open(storage));
                Assert.Equal("2.5", host.Editor.UIMethodData.GetValue("SampleVolume"));

                double volume;
                // It returns 0 when the stream gives a volume. For empty storage it returns 1 with
                // a volume of 0.5.
                Assert.Equal(0u, host.Editor.GetInjectionVolumeFromMethod(storage, out volume));
                Assert.Equal(2.5, volume);
                Assert.Equal(1u, host.Editor.GetInjectionVolumeFromMethod(new MemoryStorage(), out volume));
                Assert.Equal(0.5, volume);

                MemoryStorage headspace = new MemoryStorage();
                // A Headspace method takes its volume from HSSampleVolume instead of SampleVolume.
                host.Editor.MethodData = Method(eWorkingMode.Headspace, "HSSampleVolume", "1000");
                Assert.ThrowsAny<Exception>(() => host.Editor.Save(headspace));
                // The Method stream must hold well-formed XML; otherwise Load throws.
                new XmlDocument().Load(new MemoryStream(headspace.Streams["Method"].ToArray()));
                Assert.Equal(0u, host.Editor.GetInjectionVolumeFromMethod(headspace, out volume));
                Assert.Equal(1000, volume);
            }
        }

        [Fact]
        public void DeviceNameAndCaptionsFollowTheConfiguration()
        {
            Managers.MethodEditorManager editor = new Managers.MethodEditorManager();
            editor.ConfigurationData.TriPlusType = 1;
            editor.AppEnvironment.InstanceID = 3;

            // TriPlusType 1 gives the "TriPlus 100 LS" name, and the InstanceID 3 is appended in
            // brackets.
            Assert.Equal("TriPlus 100 LS (3)", editor.DeviceName);
            Assert.Equal("Load Custom Method...", Utilities.EnumToStringUtility.EnumToString(eMenuCommandID.ID_LOAD_CUSTOM));
            Assert.Equal("SPME Arrow", Utilities.EnumToStringUtility.EnumToString(eWorkingMode.SPMEarrow));
        }
    }
}
