/*
 * Keeps a table of shell windows keyed by window handle. Each window holds its connection details
 * and its tabs, keyed by tab id, and login data is kept per connection name. A new window starts
 * as a placeholder with INVALID type and NOT_CONNECTED state, and its connection fields are filled
 * in elsewhere. GetWndData matches a requested connection against the stored windows, and
 * FindConnection and FindConnectionByUrl build on it. Unlike NwbcProcHandler, this class takes no
 * locks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.sap.nw.nwbc.httpruntime.login.data;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.runtime.implementation;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.desktopagent.controlcenter
{
    /// <summary>
    /// One tab inside a shell window, with its owning window handle and whether it is the window's
    /// active tab.
    /// </summary>
    public class TabData
    {
        public IntPtr WndHandle;
        public string Id;
        public string Title;
        public bool IsActive;
    }

    /// <summary>
    /// Connection and tab state for one shell window. ContainsTab and the tab methods assume Tabs
    /// is not null; AddShellWindow creates it.
    /// </summary>
    public class WndData
    {
        public int ProcessId;
        public IntPtr WndHandle;

        public string Title;
        public string ServiceId;
        public string ConnectionName;
        public ConnectionType Type;
        public string SystemId;
        public string Url;
        public string User;
        public string Client;
        public string Language;

        public bool Active;
        public ConnectionState State;
        public Dictionary<string, TabData> Tabs;

        public bool ContainsTab(string tabId)
        {
            return Tabs.ContainsKey(tabId);
        }

        /// <summary>
        /// Lists only the connection fields, not the handle, process id, state or tabs. GetWndData
        /// writes it to the verbose log for each candidate window.
        /// </summary>
        public override string ToString()
        {
            string sOut = "Title = " + Title + "\n";
            sOut += "ServiceId = " + ServiceId + "\n";
            sOut += "ConnectionName = " + ConnectionName + "\n";
            sOut += "Type = " + Type + "\n";
            sOut += "SystemId = " + SystemId + "\n";
            sOut += "Url = " + Url + "\n";
            sOut += "User = " + User + "\n";
            sOut += "Client = " + Client + "\n";
            sOut += "Language = " + Language + "\n";

            return sOut;
        }
    }

    public class ShellWndHandler
    {
        /// <summary>
        /// Keyed by window handle. Entries are created only by AddShellWindow.
        /// </summary>
        private readonly Dictionary<IntPtr, WndData> _shellwindows;
        /// <summary>
        /// Keyed by connection name, independent of the window table.
        /// </summary>
        private Dictionary<string, LoginData> _loginDatas; 

        public ShellWndHandler()
        {
            _shellwindows = new Dictionary<IntPtr, WndData>();
            _loginDatas = new Dictionary<string, LoginData>();
        }

        #region Add / Remove Connections
        /// <summary>
        /// Returns false for a zero handle or one already present. The placeholder title uses
        /// IntPtr.ToString, which is decimal: a handle with value 6699 gets the title "ShellWindow
        /// 6699".
        /// </summary>
        public bool AddShellWindow(IntPtr handle, int procId)
        {
            if ((!_shellwindows.ContainsKey(handle)) && (handle != IntPtr.Zero))
            {
                WndData newWindow = new WndData();
                newWindow.ProcessId = procId;
                newWindow.WndHandle = handle;

                newWindow.Title = "ShellWindow " + handle.ToString();
                newWindow.ConnectionName = "Not Connected";

                newWindow.Type = ConnectionType.INVALID;
                newWindow.State = ConnectionState.NOT_CONNECTED;
                newWindow.Tabs = new Dictionary<string, TabData>();

                _shellwindows.Add(handle, newWindow);

                return true;
            }

            return false;
        }

        public void RemoveShellWindow(IntPtr handle)
        {
            if (_shellwindows.ContainsKey(handle))
            {
                _shellwindows.Remove(handle);
            }
        }

        /// <summary>
        /// The first data stored for a name wins; later adds under the same name are ignored.
        /// </summary>
        public void AddLoginData(string connectionName, LoginData data)
        {
            if (!_loginDatas.ContainsKey(connectionName))
            {
                _loginDatas.Add(connectionName, data);
            }
        }

        public void RemoveLoginData(string connectionName)
        {
            if (_loginDatas.ContainsKey(connectionName))
            {
                _loginDatas.Remove(connectionName);
            }
        }

        #endregion


        #region Tab Data

        /// <summary>
        /// Ignores an unknown window or a tab id the window already has. The active flag is stored
        /// as given, without clearing it on the window's other tabs.
        /// </summary>
        public void AddTab(IntPtr handle, string tabId, string title, bool isActive)
        {
            if (_shellwindows.ContainsKey(handle))
            {
                WndData window = _shellwindows[handle];
                if (!window.Tabs.ContainsKey(tabId))
                {
                    TabData data = new TabData();
                    data.WndHandle = handle;
                    data.Id = tabId;
                    data.Title = title;
                    data.IsActive = isActive;

                    window.Tabs.Add(tabId, data);
                }
            }
        }

        public void RemoveTab(IntPtr handle, string tabId)
        {
            if (_shellwindows.ContainsKey(handle))
            {
                WndData window = _shellwindows[handle];
                if (window.Tabs.ContainsKey(tabId))
                {
                    window.Tabs.Remove(tabId);
                }
            }
        }

        /// <summary>
        /// Marks exactly the tab with this id as active. If the window has no such tab, every one
        /// of its tabs ends up inactive.
        /// </summary>
        public void SetActiveTab(IntPtr handle, string tabId)
        {
            if (_shellwindows.ContainsKey(handle))
            {
                WndData window = _shellwindows[handle];
                foreach (TabData tabData in window.Tabs.Values)
                {
                    tabData.IsActive = (tabData.Id == tabId);
                }
            }
        }

        /// <summary>
        /// Across all windows, only the given one is marked active. An unknown handle changes
        /// nothing, so the previous active window stays active.
        /// </summary>
        public void SetActiveWnd(IntPtr handle)
        {
            if (_shellwindows.ContainsKey(handle))
            {
                foreach (WndData window in _shellwindows.Values)
                {
                    window.Active = (window.WndHandle == handle);
                }
            }
        }

        /// <summary>
        /// If the tab is not in this window but some other window has it, the tab is moved here. It
        /// is added with the new title and its old active flag, and only then removed from the old
        /// window. A tab id found in no window is ignored.
        /// </summary>
        public void SetTabTitle(IntPtr handle, string tabId, string title)
        {
            if (_shellwindows.ContainsKey(handle))
            {
                WndData window = _shellwindows[handle];
                if (window.ContainsTab(tabId))
                {
                    window.Tabs[tabId].Title = title;
                }
                else
                {
                    WndData wndData = FindWndByTabId(tabId);
                    if (wndData != null)
                    {
                        TabData tabData = wndData.Tabs[tabId];
                        AddTab(handle, tabId, title, tabData.IsActive);
                        RemoveTab(wndData.WndHandle, tabId);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first window in dictionary enumeration order that has the tab, or null if
        /// none does.
        /// </summary>
        public WndData FindWndByTabId(string tabId)
        {
            foreach (WndData window in _shellwindows.Values)
            {
                if (window.Tabs.ContainsKey(tabId))
                {
                    return window;
                }
            }
            return null;
        }

        #endregion


        #region Data Gets

        public int GetWndCount()
        {
            // The LINQ Count() extension here gives the same value as the dictionary's Count
            // property.
            return _shellwindows.Count();
        }

        public WndData GetWndData(IntPtr handle)
        {
            if (_shellwindows.ContainsKey(handle))
            {
                return _shellwindows[handle];
            }
            return null;
        }

        /// <summary>
        /// Returns the first window flagged active, or null when no window is.
        /// </summary>
        public WndData GetActiveWnd()
        {
            foreach (WndData window in _shellwindows.Values)
            {
                if (window.Active)
                {
                    return window;
                }
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Distinct display names in the order first seen. For example, two windows named "ERP"
        /// with client "100" and one "ERP" with no client give ["ERP (100)", "ERP"].
        /// </summary>
        public List<string> Connections()
        {
            List<string> result = new List<string>();
            foreach (WndData connData in _shellwindows.Values)
            {
                string dispName = DisplayName(connData);
                if (!result.Contains(dispName))
                {
                    result.Add(dispName);
                }
            }
            return result;
        }

        /// <summary>
        /// The connection name, with the client in brackets when it is set.
        /// </summary>
        private static string DisplayName(WndData connData)
        {
            return string.IsNullOrEmpty(connData.Client) ? connData.ConnectionName : connData.ConnectionName + " (" + connData.Client + ")";
        }

        /// <summary>
        /// Like Connections but uses the bare name, so windows differing only by client collapse
        /// into one entry.
        /// </summary>
        public List<string> ConnectionNames()
        {
            List<string> result = new List<string>();
            foreach (WndData connData in _shellwindows.Values)
            {
                if (!result.Contains(connData.ConnectionName))
                {
                    result.Add(connData.ConnectionName);
                }
            }
            return result;
        }

        /// <summary>
        /// The argument can be either a service id or a display name, and a window matches on
        /// either one.
        /// </summary>
        public List<IntPtr> WndHandles(string serviceId)
        {
            List<IntPtr> result = new List<IntPtr>();
            foreach (WndData connData in _shellwindows.Values)
            {
                // The display name is built as in Connections: "ERP (100)", or "ERP" without client.
                string dispName = DisplayName(connData);
                if ((serviceId == connData.ServiceId) || (serviceId == dispName))
                {
                    result.Add(connData.WndHandle);
                }
            }
            return result;
        }

        public LoginData GetLoginData(string connectionName)
        {
            if (_loginDatas.ContainsKey(connectionName))
            {
                return _loginDatas[connectionName];
            }
            return null;
        }

        /// <summary>
        /// A type of INVALID acts as a wildcard; any other type must equal the window's type. Then
        /// the first set criterion that matches decides: service id, then system id, then URL
        /// authority. A set service id that differs still lets the system id be tried. Client and
        /// user must then pass IsEqualOnlyIfSet. Language is logged in the footprint but is not
        /// compared.
        /// </summary>
        public WndData GetWndData(string serviceId, string systemId, string url, ConnectionType type, string client,
                                  string user, string language)
        {
            using (new Footprint(null, "ServiceId=", serviceId, "; SystemId=", systemId, "; ConnectionType= ", type,
                                 "; Client=", client, "; User=", user, "; Language=", language))
            {
                foreach (WndData data in _shellwindows.Values)
                {
                    Log.Verbose("Shell Window Data:");
                    Log.Verbose(data.ToString());
                    if ((type != ConnectionType.INVALID) && (type != data.Type))
                    {
                        Log.Verbose("Connection type does not fit !!!");
                        continue;
                    }

                    bool found = false;

                    if (serviceId.IsSet() && (data.ServiceId == serviceId))
                    {
                        found = true;
                        Log.Verbose("GetWndData: serivce ID to check is equal to selected service => " + serviceId);
                    }
                    else if (systemId.IsSet() && (data.SystemId == systemId))
                    {
                        found = true;
                        Log.Verbose("GetWndData: system ID to check is equal to selected service => " + systemId);
                    }
                    else if (url.IsSet() && data.Url.IsSet() && Uri.IsWellFormedUriString(url, UriKind.Absolute) &&
                             Uri.IsWellFormedUriString(data.Url, UriKind.Absolute))
                    {
                        // Both strings were checked to be well-formed absolute URIs, so these
                        // constructors do not throw for them.
                        var uncheckedurl = new Uri(url);
                        var storedurl = new Uri(data.Url);
                        if (uncheckedurl.Authority == storedurl.Authority)
                        {
                            found = true;
                            Log.Verbose("GetWndData: url to check is equal to selected connection url => " + url);
                        }
                    }

                    // A window that matched by id or URL is still rejected when client or user
                    // fails the check. The loop then goes on to the next window.
                    if (found && data.Client.IsEqualOnlyIfSet(client) && data.User.IsEqualOnlyIfSet(user))
                    {
                        Log.Verbose("Shell Window Data fits and can be reused.");
                        return data;
                    }
                    Log.Verbose("Does not fit !!!");
                }

                return null;
            }
        }


        /// <summary>
        /// The URL must first be accepted by CreateUriAndDotEscape; otherwise the result is null.
        /// Matching uses only the URL, type, client and user, since the service and system ids are
        /// passed as null. Exceptions are logged and give null.
        /// </summary>
        public Connection FindConnectionByUrl(string url, string client, ConnectionType type, string user, string language)
        {
            Connection resConnection;

            try
            {
                Uri connectionUrl = ConvertUtils.CreateUriAndDotEscape(url);
                if (connectionUrl == null)
                    return null;

                WndData connData = GetWndData(null, null, url, type, client, user, language);
                if (connData != null)
                {
                    // The object obtained from SyntheticRuntime.TEMP_CONNECTION has its SystemId
                    // cleared and its Name set to the matched window's connection name.
                    resConnection = SyntheticRuntime.TEMP_CONNECTION;
                    resConnection.SystemId = "";
                    resConnection.Name = connData.ConnectionName;
                    return resConnection;
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "Failed to find connection by url: " + url);
            }
            return null;
        }

        /// <summary>
        /// Returns the same connection object it was given when some window matches it, or null
        /// otherwise. Any exception, such as one raised while reading connection.LandscapeService,
        /// is logged and also gives null.
        /// </summary>
        public Connection FindConnection(Connection connection)
        {
            using (new Footprint())
            {
                try
                {
                    if (connection != null)
                    {
                        string serviceId = connection.LandscapeService.GUID;
                        // When the connection has no system id, its name is used in its place as
                        // the system id to match.
                        string systemId = (connection.SystemId.IsSet()) ? connection.SystemId : connection.Name;
                        string url = connection.Url;
                        WndData connData = GetWndData(serviceId, systemId, url, connection.Type, connection.Client,
                                                      connection.CurrentUser, connection.Language);
                        if (connData != null)
                        {
                            return connection;
                        }
                    }
                }
                catch (Exception e)
                {
                    if (connection != null)
                    {
                        Log.LogException(e, "Failed to find connection: " + connection.Name);
                    }
                }
                return null;
            }
        }
    }
}
