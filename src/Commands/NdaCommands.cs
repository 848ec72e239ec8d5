/*
 * Builds the command messages the agent sends to clients over their pipes. NdaCommand turns a
 * command name and alternating name/value arguments into one XML document, encodes it as UTF-16
 * and writes it into the PipeMessage during construction, so an instance is complete as soon as it
 * exists. Each subclass only fixes the command name from NdaCmd and runs its own arguments,
 * handles and numbers included, through EncodingTools.EncodeForXml before handing them to the
 * base.
 */
using System;
using com.sap.nw.nwbc.desktopagent.utils;
using com.sap.nw.nwbc.pipelib.NamedPipes;
using com.sap.nw.nwbc.remoting.implementation;

namespace com.sap.nw.nwbc.desktopagent.commands
{
    /// <summary>
    /// A command in the XML that NdaCmd reads: the constructor writes the whole UTF-16 text at
    /// once, like the messages of UrlHandlerCmd.cs. nameValuePairs alternates a param name and its
    /// value, the value already encoded (EncodingTools.EncodeForXml).
    /// </summary>
    public class NdaCommand : PipeMessage
    {
        public NdaCommand(string cmdName, params string[] nameValuePairs)
        {
            string pstrCmdText = "";

            pstrCmdText += "<?xml version=\"1.0\" encoding=\"UTF-16\" ?>\n";
            pstrCmdText += " <NwbcDA:Command name=\"" + EncodingTools.EncodeForXml(cmdName) + "\" xmlns:NwbcDA=\"http://www.w3.org/2001/XMLSchema\">\n";
            pstrCmdText += "\t <NwbcDA:params>\n";
            // Steps by two, so with an odd count the last name has no value and is dropped (length
            // 3 runs only i = 0), and with no pairs the params element stays empty.
            for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
            {
                // Example: ("wndHandle", h, "tabId", t) gives two param elements in that order;
                // the name is encoded here, the value goes into the element text as passed.
                pstrCmdText += "\t   <NwbcDA:param name=\"" + EncodingTools.EncodeForXml(nameValuePairs[i]) + "\">" + nameValuePairs[i + 1] + "</NwbcDA:param>\n";
            }
            pstrCmdText += "\t </NwbcDA:params>\n";
            pstrCmdText += " </NwbcDA:Command>\n";

            // Encoding.Unicode is little-endian UTF-16 and GetBytes adds no byte order mark, so
            // the bytes carry only the text itself.
            var cmdText = System.Text.Encoding.Unicode.GetBytes(pstrCmdText);
            // The complete text is written in one call; none of the subclasses here writes
            // anything after it.
            Write(cmdText, 0, cmdText.Length);
        }

        /// <summary>
        /// Sealed, so the virtual Write call made in the constructor cannot reach an override in a
        /// subclass whose own constructor has not run yet.
        /// </summary>
        public sealed override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
        }
    }

    public class NdaCloseAllCommand : NdaCommand
    {
        /// <summary>
        /// No arguments: the message carries only an empty params element.
        /// </summary>
        public NdaCloseAllCommand()
            : base(NdaCmd.NdaCmdCloseAll)
        {
        }
    }

    public class NdaCloseWndCommand : NdaCommand
    {
        /// <summary>
        /// The handle passes through EncodeForXml like any other value, because the base places
        /// values unencoded.
        /// </summary>
        public NdaCloseWndCommand(IntPtr wndHandle)
            : base(NdaCmd.NdaCmdCloseWindow, "wndHandle", EncodingTools.EncodeForXml(wndHandle))
        {
        }
    }

    public class NdaActivateWndCommand : NdaCommand
    {
        public NdaActivateWndCommand(IntPtr wndHandle)
            : base(NdaCmd.NdaCmdActivateWindow, "wndHandle", EncodingTools.EncodeForXml(wndHandle))
        {
        }
    }

    public class NdaAddNewTabCommand : NdaCommand
    {
        public NdaAddNewTabCommand(IntPtr wndHandle)
            : base(NdaCmd.NdaCmdAddNewTab, "wndHandle", EncodingTools.EncodeForXml(wndHandle))
        {
        }
    }

    public class NdaHandleShortcutCommand : NdaCommand
    {
        /// <summary>
        /// The type goes over as its number, as UrlHandlerHandleShortcut sends it.
        /// </summary>
        public NdaHandleShortcutCommand(IntPtr wndHandle, string argument, ArgumentType type)
            : base(NdaCmd.NdaCmdHandleShortcut, "wndHandle", EncodingTools.EncodeForXml(wndHandle),
                "argument", EncodingTools.EncodeForXml(argument), "type", EncodingTools.EncodeForXml((int)type))
        {
        }
    }

    public class NdaRefreshTaskbarJumplistCommand : NdaCommand
    {
        /// <summary>
        /// Same shape as the other window commands: a single wndHandle param.
        /// </summary>
        public NdaRefreshTaskbarJumplistCommand(IntPtr wndHandle)
            : base(NdaCmd.NdaCmdRefreshJumplist, "wndHandle", EncodingTools.EncodeForXml(wndHandle))
        {
        }
    }

    public class NdaSelectTabCommand : NdaCommand
    {
        public NdaSelectTabCommand(IntPtr wndHandle, string tabId)
            : base(NdaCmd.NdaCmdSelectTab, "wndHandle", EncodingTools.EncodeForXml(wndHandle), "tabId", EncodingTools.EncodeForXml(tabId))
        {
        }
    }

    public class NdaCloseTabCommand : NdaCommand
    {
        public NdaCloseTabCommand(IntPtr wndHandle, string tabId)
            : base(NdaCmd.NdaCmdCloseTab, "wndHandle", EncodingTools.EncodeForXml(wndHandle), "tabId", EncodingTools.EncodeForXml(tabId))
        {
        }
    }

    /// <summary>
    /// Data type and refresh state go over as enum names, as the clients send them in
    /// ShellPersistedDataChanged.
    /// </summary>
    public class NdaRefreshPersistedDataCommand : NdaCommand
    {
        /// <summary>
        /// ToString gives each enum value's member name, so the receiver gets names, not numbers;
        /// note the capitalised param names ServiceID, DataType and RefreshState.
        /// </summary>
        public NdaRefreshPersistedDataCommand(string serviceId, PersistedDataType dataType, RefreshDataState refreshState)
            : base(NdaCmd.NdaCmdRefreshPersistedData, "ServiceID", EncodingTools.EncodeForXml(serviceId),
                "DataType", EncodingTools.EncodeForXml(dataType.ToString()), "RefreshState", EncodingTools.EncodeForXml(refreshState.ToString()))
        {
        }
    }

    public class NdaCfgPropertyChangedCommand : NdaCommand
    {
        /// <summary>
        /// The new value travels as text under NewValue, next to the PropertyID it belongs to.
        /// </summary>
        public NdaCfgPropertyChangedCommand(string propertyId, string newValue)
            : base(NdaCmd.NdaCmdCfgPropertyChanged, "PropertyID", EncodingTools.EncodeForXml(propertyId), "NewValue", EncodingTools.EncodeForXml(newValue))
        {
        }
    }

    public class NdaConnectionEntryCreated : NdaCommand
    {
        /// <summary>
        /// Seven params in this order, fourteen array entries for the base; the two booleans are
        /// encoded the same way as the five strings.
        /// </summary>
        public NdaConnectionEntryCreated(bool result, bool landscapeModified, string description, string appserver, string instanceNumber, string sysId, string router)
            : base(NdaCmd.NdaConnectionEntryCreated, "result", EncodingTools.EncodeForXml(result),
                "landscapeModified", EncodingTools.EncodeForXml(landscapeModified), "description", EncodingTools.EncodeForXml(description),
                "appserver", EncodingTools.EncodeForXml(appserver), "instanceNumber", EncodingTools.EncodeForXml(instanceNumber),
                "sysId", EncodingTools.EncodeForXml(sysId), "router", EncodingTools.EncodeForXml(router))
        {
        }
    }
} // namespace com.sap.nw.nwbc.desktopagent.commands
