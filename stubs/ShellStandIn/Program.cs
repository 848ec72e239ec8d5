// Stand-in for one client process of the desktop agent (a shell window process). It creates its
// own pipe and prints every command the agent sends on it, announces that pipe to the agent with
// ShellInitialized, then sends one command per input line and prints the agent's answer.
// Usage: mono ShellStandIn.exe <agent pid>
// Input lines: CommandName name=value ...  (values without blanks; missing args are empty)
using System;
using System.Collections.Generic;
using com.sap.nw.nwbc.desktopagent.Commands;
using com.sap.nw.nwbc.desktopagent.commands;
using com.sap.nw.nwbc.desktopagent.pipe;
using com.sap.nw.nwbc.desktopagent.utils;
using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.remoting.implementation;

namespace com.sap.nw.nwbc.stubs.shellstandin
{
    static class Program
    {
        static void Main(string[] args)
        {
            var server = new ShellWndPipeServer();
            server.NdaCmdReceived += cmd => Console.WriteLine("command " + cmd.GetCmdName() + ":" + FormatParams(cmd.GetParameterEnumerator()));
            server.CreatePipe("nwbc-shell-standin");
            server.WaitForClientMessages(true);

            var client = new NdaPipeClient();
            client.OpenPipe("\\\\.\\pipe\\nwbc-desktop-agent-" + args[0]);
            client.SendMsg(new NdaCommand("ShellInitialized", "pipeName", EncodingTools.EncodeForXml(server.Name)));
            Console.WriteLine("sent ShellInitialized pipeName=" + server.Name);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }
                var values = new Dictionary<string, string>();
                var encodedPairs = new List<string>();
                for (int i = 1; i < parts.Length; i++)
                {
                    int eq = parts[i].IndexOf('=');
                    string name = eq < 0 ? parts[i] : parts[i].Substring(0, eq);
                    string value = eq < 0 ? "" : parts[i].Substring(eq + 1);
                    values[name] = value;
                    encodedPairs.Add(name);
                    encodedPairs.Add(EncodingTools.EncodeForXml(value));
                }
                Func<string, string> arg = name => values.TryGetValue(name, out string v) ? v : "";

                client.SendMsg(CreateCommand(parts[0], arg, encodedPairs.ToArray()));
                var answer = new PipeAnswer();
                client.ReadMessage(answer);
                answer.Parse();
                Console.WriteLine("answer " + parts[0] + ":" + FormatParams(answer.GetParameterEnumerator()));
            }

            client.Dispose();
            // The reader thread of the own pipe may still wait for the agent; end it with the process.
            Environment.Exit(0);
        }

        /// <summary>
        /// The first commit's message class for the UrlHandler commands and GetTraceLevel, else a
        /// command of that name with the given params.
        /// </summary>
        static PipeMessage CreateCommand(string cmdName, Func<string, string> arg, string[] encodedPairs)
        {
            switch (cmdName)
            {
                case UrlHandlerCmd.UrlHandlerCmdCheckSameConnection:
                    return new UrlHandlerCheckSameConnection(arg("serviceId"), arg("systemId"), arg("connectionName"), arg("url"),
                        arg("connectionType"), arg("client"), arg("user"), arg("language"));
                case UrlHandlerCmd.UrlHandlerCmdGetConnectionForUrl:
                    return new UrlHandlerGetConnectionForUrl(arg("url"));
                case UrlHandlerCmd.UrlHandlerCmdGetInstanceCount:
                    return new UrlHandlerGetInstanceCount();
                case UrlHandlerCmd.UrlHandlerCmdHandleShortcut:
                    long wndHandle;
                    ArgumentType type;
                    long.TryParse(arg("wndHandle"), out wndHandle);
                    Enum.TryParse(arg("type"), out type);
                    return new UrlHandlerHandleShortcut(new IntPtr(wndHandle), arg("argument"), type);
                case "GetTraceLevel":
                    return new UrlHandlerGetTraceLevel();
                default:
                    return new NdaCommand(cmdName, encodedPairs);
            }
        }

        static string FormatParams(Dictionary<string, string>.Enumerator param)
        {
            string text = "";
            while (param.MoveNext())
            {
                text += " " + param.Current.Key + "=" + param.Current.Value;
            }
            return text;
        }
    }
}
