/*
 * Reads an incoming command message. The base class parses the XML, and this class takes the
 * command's name from the name attribute of the NwbcDA:Command element. The constants are the
 * command name strings, and the GetValue overloads read the parsed parameters through the base
 * class's typed lookups.
 */
using System;
using System.Collections.Generic;
using com.sap.nw.nwbc.pipelib.NamedPipes;
using static com.sap.nw.nwbc.util.win32.Native;

namespace com.sap.nw.nwbc.desktopagent.commands
{
    public class NdaCmd : PipeResultMessage
    {
        public const string NdaCmdCloseAll = "CloseAll";
        public const string NdaCmdCloseWindow = "CloseWnd"; //NDA
        public const string NdaCmdActivateWindow = "ActivateWnd"; //NDA
        public const string NdaCmdAddNewTab = "AddNewTab"; //NDA
        public const string NdaCmdHandleShortcut = "HandleShortcut"; //NDA
        public const string NdaCmdRefreshJumplist = "RefreshJumplist"; //NDA

        public const string NdaCmdCloseTab = "CloseTab"; //NDA
        public const string NdaCmdSelectTab = "SelectTab"; //NDA

        public const string NdaCmdRefreshPersistedData = "RefreshPersistedData";
        public const string NdaCmdCfgPropertyChanged = "ConfigPropertyChanged";

        public const string NdaConnectionEntryCreated = "ConnectionEntryCreated";
        public const string NdaShortcutEntryCreated = "ShortcutEntryCreated";
        public const string NdaConnectionEntryModified = "ConnectionEntryModified";
        public const string NdaShortcutEntryModified = "ShortcutEntryModified";


        /// <summary>
        /// Stays null until a NwbcDA:Command element has been parsed, so GetCmdName returns null
        /// before that point.
        /// </summary>
        private string m_cmdName = null;
        
        public string GetCmdName()
        {
            return m_cmdName;
        }

        /// <summary>
        /// Always sets S_OK and returns true, whatever the message contains.
        /// </summary>
        public bool GetHr(out HResult value)
        {
            value = HResult.S_OK;
            return true;
        }

        public Dictionary<String, String>.Enumerator GetParamEnumerator()
        {
            return GetParameterEnumerator();
        }

        /// <summary>
        /// Each overload forwards to the base GetParameterValue of the same value type, and the
        /// bool it returns is the base result unchanged.
        /// </summary>
        public bool GetValue(String strParamName, out String value)
        {
            return GetParameterValue(strParamName, out value);
        }

        public bool GetValue(String strParamName, out int value)
        {
            return GetParameterValue(strParamName, out value);
        }

        public bool GetValue(String strParamName, out uint value)
        {
            return GetParameterValue(strParamName, out value);
        }

        public bool GetValue(String strParamName, out double value)
        {
            return GetParameterValue(strParamName, out value);
        }

        public bool GetValue(String strParamName, out bool value)
        {
            return GetParameterValue(strParamName, out value);
        }

        public bool GetValue(String strParamName, out IntPtr value)
        {
            return GetParameterValue(strParamName, out value);
        }

        protected override void StartElement(String namespaceUri, String sName, String qName,
            Dictionary<String, String> attributes)
        {
            // The base handler runs first for every element. The command name is then captured
            // only when the element is the command root.
            base.StartElement(namespaceUri, sName, qName, attributes);

            if (qName == "NwbcDA:Command")
            {
                // The Dictionary indexer throws KeyNotFoundException if the command element
                // carries no name attribute.
                m_cmdName = attributes["name"];
            }
        }
    }
} // namespace com.sap.nw.nwbc.desktopagent.commands
