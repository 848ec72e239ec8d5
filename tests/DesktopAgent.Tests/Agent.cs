using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using com.sap.nw.nwbc.desktopagent;
using com.sap.nw.nwbc.desktopagent.commands;
using com.sap.nw.nwbc.desktopagent.pipe;
using com.sap.nw.nwbc.desktopagent.utils;
using com.sap.nw.nwbc.pipelib.NamedPipes;

// One agent serves every test of this process: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DesktopAgent.Tests
{
    /// <summary>
    /// The appSettings as the program reads them; DataFolder points at a temporary folder.
    /// </summary>
    public static class TestSettings
    {
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "DesktopAgentTests-" + Process.GetCurrentProcess().Id);

        static TestSettings()
        {
            Set("DataFolder", DataFolder);
        }

        /// <summary>
        /// Changes the settings in memory, in the configuration that ConfigurationManager.AppSettings reads:
        /// Mono's RefreshSection does not re-read the file, and that file (the test host's) is shared by every
        /// test run on the machine.
        /// </summary>
        public static void Set(string key, string value)
        {
            const BindingFlags nonPublic = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            object system = typeof(ConfigurationManager).GetProperty("ConfigurationSystem", nonPublic).GetValue(null);
            var settings = ((Configuration)system.GetType().GetProperty("Configuration", nonPublic).GetValue(system)).AppSettings.Settings;
            settings.Remove(key);
            if (value != null)
            {
                settings.Add(key, value);
            }
        }
    }

    /// <summary>
    /// The agent, built and run as Program does, on its own UI thread, with a landscape of two connections.
    /// </summary>
    public static class Agent
    {
        public const string Landscape = "<Landscape>"
            + "<Connection id=\"svc-erp\" name=\"ERP\" systemId=\"ERP\" url=\"https://erp.example.com:8443/sap/flp\" client=\"100\" user=\"ALICE\" language=\"EN\"/>"
            + "<Connection id=\"svc-crm\" name=\"CRM\" systemId=\"CRM\" url=\"https://crm.example.com/sap\"/>"
            + "</Landscape>";

        public static readonly string PipeName = "\\\\.\\pipe\\nwbc-desktop-agent-" + Process.GetCurrentProcess().Id;
        public static readonly ControlCenter Center = Start();
        private static int _nextHandle = 1000;

        private static ControlCenter Start()
        {
            Directory.CreateDirectory(TestSettings.DataFolder);
            string landscape = Path.Combine(TestSettings.DataFolder, "Landscape.xml");
            File.WriteAllText(landscape, Landscape);
            TestSettings.Set("LandscapeFile", landscape);
            ControlCenter center = null;
            var created = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                center = new ControlCenter();
                center.Handle.ToString();
                created.Set();
                Application.Run(center);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            created.WaitOne();
            return center;
        }

        /// <summary>
        /// A window handle no other test uses.
        /// </summary>
        public static string NewHandle()
        {
            return Interlocked.Increment(ref _nextHandle).ToString();
        }

        /// <summary>
        /// Runs on the agent's UI thread.
        /// </summary>
        public static T OnUi<T>(Func<T> func)
        {
            return (T)Center.Invoke(func);
        }
    }

    /// <summary>
    /// An answer of the agent, with the command name its root carries.
    /// </summary>
    public class Answer : PipeAnswer
    {
        public string Name;

        public string this[string name]
        {
            get { return GetParameterValue(name, out string value) ? value : null; }
        }

        protected override void StartElement(string namespaceUri, string localName, string qName, Dictionary<string, string> attributes)
        {
            base.StartElement(namespaceUri, localName, qName, attributes);
            if (qName == "NwbcDA:Answer")
            {
                Name = attributes["name"];
            }
        }
    }

    /// <summary>
    /// A client process as the agent sees it: its own pipe for the agent's commands, announced with
    /// ShellInitialized, and the agent's pipe for its commands and their answers.
    /// </summary>
    public sealed class TestClient : IDisposable
    {
        private readonly ShellWndPipeServer _ownPipe = new ShellWndPipeServer();
        private readonly NdaPipeClient _agentPipe = new NdaPipeClient();
        private readonly BlockingCollection<NdaCmd> _received = new BlockingCollection<NdaCmd>();

        public TestClient()
        {
            Agent.Center.ToString();
            _ownPipe.NdaCmdReceived += cmd => _received.Add(cmd);
            _ownPipe.CreatePipe("desktop-agent-test-client");
            _ownPipe.WaitForClientMessages(true);
            _agentPipe.OpenPipe(Agent.PipeName);
            _agentPipe.SendMsg(new NdaCommand("ShellInitialized", "pipeName", EncodingTools.EncodeForXml(_ownPipe.Name)));
        }

        /// <summary>
        /// Sends a command (params as name, value, ...) and reads the agent's answer.
        /// </summary>
        public Answer Send(string cmdName, params string[] nameValues)
        {
            var encoded = new string[nameValues.Length];
            for (int i = 0; i < nameValues.Length; i++)
            {
                encoded[i] = (i % 2 == 0) ? nameValues[i] : EncodingTools.EncodeForXml(nameValues[i]);
            }
            return Send(new NdaCommand(cmdName, encoded));
        }

        public Answer Send(PipeMessage msg)
        {
            _agentPipe.SendMsg(msg);
            var answer = new Answer();
            _agentPipe.ReadMessage(answer);
            answer.Parse();
            return answer;
        }

        /// <summary>
        /// Registers a window of this test process (which never exits while the agent runs).
        /// </summary>
        public string CreateWindow()
        {
            string handle = Agent.NewHandle();
            Send("ShellWndCreated", "wndHandle", handle, "processId", Process.GetCurrentProcess().Id.ToString());
            return handle;
        }

        /// <summary>
        /// The next command the agent sent to this client; null when none comes within the timeout.
        /// </summary>
        public NdaCmd Next(int timeoutMs = 3000)
        {
            NdaCmd cmd;
            return _received.TryTake(out cmd, timeoutMs) ? cmd : null;
        }

        public void Dispose()
        {
            _agentPipe.Dispose();
            _ownPipe.ClosePipe();
        }
    }
}
