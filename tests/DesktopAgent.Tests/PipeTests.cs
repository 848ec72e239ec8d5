/*
 * Tests the named-pipe transport directly, without the agent. Each test instance starts an
 * NdaPipeServer on a background thread with a GUID-based prefix, waits for PipeInitialized, and
 * builds the client pipe name from that prefix and the current process id. Send writes one
 * NdaCommand and then reads and parses the reply, so each call is a full request and response. The
 * tests check that a 50,000-character message arrives whole in both directions, and that the
 * server serves two clients at once while reporting which one closed.
 */
using System;
using System.Diagnostics;
using System.Threading;
using com.sap.nw.nwbc.desktopagent.commands;
using com.sap.nw.nwbc.desktopagent.pipe;
using com.sap.nw.nwbc.pipelib.NamedPipes.Utils;
using Xunit;

namespace DesktopAgent.Tests
{
    public class PipeTests
    {
        private readonly NdaPipeServer _server = new NdaPipeServer();
        private readonly string _name;
        /// <summary>
        /// Counts PipeInitialized events; the second test expects the count to stay at 1 with two
        /// clients connected.
        /// </summary>
        private int _initialized;

        public PipeTests()
        {
            var ready = new ManualResetEventSlim();
            _server.PipeInitialized += (s, e) => { Interlocked.Increment(ref _initialized); ready.Set(); };
            string prefix = "pipe-test-" + Guid.NewGuid();
            // CreatePipe runs on a background thread, and the constructor waits up to five seconds
            // for the ready signal, so clients connect only after the pipe exists.
            new Thread(() => _server.CreatePipe(prefix)) { IsBackground = true }.Start();
            Assert.True(ready.Wait(5000));
            // The client name must match the server's pipe: the local pipe namespace, then the
            // prefix, a dash and this process's id.
            _name = "\\\\.\\pipe\\" + prefix + "-" + Process.GetCurrentProcess().Id;
        }

        private NdaPipeClient Connect()
        {
            var client = new NdaPipeClient();
            client.OpenPipe(_name);
            return client;
        }

        private static Answer Send(NdaPipeClient client, string cmdName, params string[] nameValues)
        {
            client.SendMsg(new NdaCommand(cmdName, nameValues));
            var answer = new Answer();
            client.ReadMessage(answer);
            answer.Parse();
            return answer;
        }

        [Fact]
        public void MessagesLargerThanTheReadBufferArriveWhole()
        {
            string big = new string('x', 50000), received = null;
            // The handler copies the data value out and answers with it under echo, so both the
            // request and the reply are checked.
            _server.EventAnswered += (ShellCmd cmd, ref EncodedParameterMap map) =>
            {
                cmd.GetValue("data", out received);
                map = new EncodedParameterMap();
                map.Add("echo", received);
            };
            using (NdaPipeClient client = Connect())
            {
                Answer answer = Send(client, "Big", "data", big);
                Assert.Equal(big, received);
                Assert.Equal(big, answer["echo"]);
            }
        }

        [Fact]
        public void ServesClientsAtOnceAndReportsTheOneThatCloses()
        {
            NdaPipeHandler closed = null;
            var done = new ManualResetEventSlim();
            _server.PipeClosed += handler => { closed = handler; done.Set(); };
            using (NdaPipeClient first = Connect())
            using (NdaPipeClient second = Connect())
            {
                // Each client gives its connection a name, which PipeClosed later exposes as
                // ConnectionName.
                Assert.Equal("ShellWndSetConnectionName", Send(first, "ShellWndSetConnectionName", "wndHandle", "1", "connectionName", "first").Name);
                Assert.Equal("ShellWndSetConnectionName", Send(second, "ShellWndSetConnectionName", "wndHandle", "2", "connectionName", "second").Name);
                // Two clients are connected, yet the test expects PipeInitialized to have fired
                // only once.
                Assert.Equal(1, _initialized);

                // Closing first must report first's handler, and second must still get replies
                // afterwards.
                first.Dispose();
                Assert.True(done.Wait(5000));
                Assert.Equal("first", closed.ConnectionName);
                Assert.Equal("Ping", Send(second, "Ping").Name);
            }
        }
    }
}
