/*
 * Tests VirtualInstrumentManager directly against a TriPlusIIServerStandIn, without the editor
 * window. Link wires a manager to a server with instrument and view id 1 and initializes it. Each
 * test then flips server flags, runs commands or parses a script, and checks status, vial checks,
 * parameter definitions and how runs start, report and stop.
 */
using System.Collections.Generic;
using System.Linq;
using Brimerel.GCMS.Xcalibur;
using Brimerel.TriPlusII.DataObjects;
using Brimerel.TriPlusII.InstrumentServer;
using Brimerel.TriPlusII.Managers;
using Xunit;

namespace Brimerel.TriPlusII.Tests
{
    public class InstrumentLinkTests
    {
        /// <summary>
        /// Two parameters: SampleIndex is labelled Vial, with default 1 and range 1 to 54 and no
        /// unit. Volume runs from 0.1 to 10 µL.
        /// </summary>
        private const string Script = "Script=Twice\nDescription=Injects twice\nParam.SampleIndex=Vial;1;1;54\nParam.Volume=Volume;1;0.1;10;µL\n";

        private static VirtualInstrumentManager Link(TriPlusIIServerStandIn server)
        {
            VirtualInstrumentManager link = new VirtualInstrumentManager();
            // Both the environment and the server are set before Initialize is called.
            link.AppEnvironment = new AppEnvironment { InstID = 1, ViewID = 1 };
            link.VirInstService = server;
            link.Initialize();
            return link;
        }

        [Fact]
        public void StatusAndModulesComeFromTheServer()
        {
            TriPlusIIServerStandIn server = new TriPlusIIServerStandIn();
            VirtualInstrumentManager link = Link(server);

            Assert.True(link.IsInstrumentAlive());
            Assert.Equal(VirInstStatus.Ready, link.TriPlusIIStatusData.VirInstStatus);
            Assert.True(link.TriPlusIIInstrumentData.IsHasITEX());
        }

        [Fact]
        public void ProgramErrorIsNeitherAliveNorServingWhileANotConnectedInstrumentStillHasAServer()
        {
            TriPlusIIServerStandIn server = new TriPlusIIServerStandIn();
            VirtualInstrumentManager link = Link(server);

            // An instrument that is not alive still has a live server, but it reports no modules.
            server.IsAlive = false;
            Assert.False(link.IsInstrumentAlive());
            Assert.True(link.IsServerAlive());
            Assert.Empty(link.TriPlusIIInstrumentData.Modules);

            server.IsAlive = true;
            // A program error makes both the instrument and the server count as not alive.
            server.IsProgramError = true;
            Assert.False(link.IsInstrumentAlive());
            Assert.False(link.IsServerAlive());
        }

        [Fact]
        public void VialsAreCheckedAgainstTheTrays()
        {
            VirtualInstrumentManager link = Link(new TriPlusIIServerStandIn());
            string next = "";

            // A result of 0 means the vial is valid. Tray1 holds vials 1 to 54, so 54 passes and
            // 55 fails, as does any vial on an unknown tray.
            Assert.Equal(0u, link.ValidateVial("54", "Tray1", true));
            Assert.NotEqual(0u, link.ValidateVial("55", "Tray1", true));
            Assert.NotEqual(0u, link.ValidateVial("1", "NoTray", true));
            // After vial 7 the next is "8"; after 54, the last on Tray1, there is none, and a
            // non-zero code is returned.
            Assert.Equal(0u, link.GetNextVial(ref next, "7", "Tray1"));
            Assert.Equal("8", next);
            Assert.NotEqual(0u, link.GetNextVial(ref next, "54", "Tray1"));
        }

        [Fact]
        public void RunOverAVialRangeReportsItsEndWhileTheClientIsMonitored()
        {
            // A 300 ms run with a check at 100 ms samples the monitor list while the run is still
            // going.
            TriPlusIIServerStandIn server = new TriPlusIIServerStandIn { RunMilliseconds = 300 };
            VirtualInstrumentManager link = Link(server);
            List<string> ends = new List<string>();
            bool monitoredDuringRun = false;
            link.RunOfflineCommandCompletedEvent += (msg, result) => ends.Add(msg);
            link.TriPlusIIVirtualInstrumentServiceProxy.DownloadMethod("Syringe", new Dictionary<string, DataValue>(), "");
            // "Host" is the client name that the server lists in ClientMonitors for the length of
            // the run.
            link.SetOfflineCommandParameters("Host", new CommandParameters());

            Assert.Equal("", link.StartRunCommandMethod(1, 3, 1));
            Assert.False(link.TriPlusIIStatusData.IsNotInSequenceRun);
            System.Threading.Thread monitor = new System.Threading.Thread(() =>
            {
                System.Threading.Thread.Sleep(100);
                monitoredDuringRun = server.ClientMonitors.Contains("Host");
            });
            monitor.Start();
            // The assertions that follow expect this call to return only after the run has ended
            // and reported once.
            link.ProcessInProgressCommandMethod();
            monitor.Join();

            Assert.True(monitoredDuringRun);
            // One completion with an empty message, and no monitor left afterwards.
            Assert.Equal(new[] { "" }, ends);
            Assert.Empty(server.ClientMonitors);
            // A range whose first vial, 3, comes after its last, 2, is refused with a non-empty
            // message.
            Assert.NotEqual("", link.StartRunCommandMethod(3, 2, 1));
        }

        [Fact]
        public void CustomScriptGivesItsParameterDefinitions()
        {
            VirtualInstrumentManager link = Link(new TriPlusIIServerStandIn());

            IDictionary<string, TriPlusIIParameterDefinition> definitions = link.GetParameterDefinitions("Twice", Script);

            Assert.Equal(new[] { "SampleIndex", "Volume" }, definitions.Keys.OrderBy(k => k));
            // Maximum comes from the fourth field of the Param.Volume line, 10.
            Assert.Equal(10, definitions["Volume"].Maximum);
            Assert.True(link.TriPlusIIVirtualInstrumentServiceProxy.IsHasSampleIndexParameter("Twice", Script));
        }

        [Fact]
        public void ValidationNamesTheValueOutsideItsDefinition()
        {
            VirtualInstrumentManager link = Link(new TriPlusIIServerStandIn());
            Dictionary<string, DataValue> values = new Dictionary<string, DataValue>
            {
                { "SampleIndex", new DataValue("SampleIndex", "3") },
                { "Volume", new DataValue("Volume", "12") }
            };

            // Volume 12 is above 10, so the message names both the parameter and the value. With 2
            // the method passes and the message is empty.
            string message = link.TriPlusIIVirtualInstrumentServiceProxy.ValidateMethod2("Twice", values, Script);

            Assert.Contains("Volume", message);
            Assert.Contains("12", message);
            values["Volume"].Value = "2";
            Assert.Equal("", link.TriPlusIIVirtualInstrumentServiceProxy.ValidateMethod2("Twice", values, Script));
        }

        [Fact]
        public void StopEndsAnOfflineCommandButNotASequenceRun()
        {
            TriPlusIIServerStandIn server = new TriPlusIIServerStandIn { RunMilliseconds = 60000 };
            VirtualInstrumentManager link = Link(server);
            CommandParameters wash = new CommandParameters { MethodName = "Cmd_Syringe_Wash" };
            // The wash parameters are taken from a new method object's offline syringe-wash
            // parameter set.
            wash.SetMethodParameters(new TriPlusIIMethodData().GetMethodParameters("Offline_Command_Syringe_Wash", null));
            link.SetOfflineCommandParameters("", wash);
            string message = "";
            SampleResultInfo[] results = null;

            Assert.Equal("", link.StartRunOfflineCommandMethod(true));
            // Stop ends the offline wash, and the server then reports the run finished with
            // "Stopped by user".
            Assert.True(link.StopASOperation());
            Assert.True(server.RunFinish(ref message, ref results));
            Assert.Equal("Stopped by user", message);

            server.DownloadMethod("Syringe", new Dictionary<string, DataValue>(), "");
            Assert.Equal("", link.StartRunCommandMethod(1, 1, 1));
            // During a sequence run started through StartRunCommandMethod, StopASOperation returns
            // false.
            Assert.False(link.StopASOperation());
        }
    }
}
