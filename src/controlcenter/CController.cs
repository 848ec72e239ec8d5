/*
 * Keeps a registry of running processes, keyed by process id, each with its shell windows keyed by
 * window handle. AddNwbcProcess looks up the operating system process, turns on its exit
 * notification and subscribes to it. When the process ends, OnNwbcProcessExited removes the entry
 * and then raises NwbcProcessExited. A window can only be added to or removed from a process that
 * is already registered, and every access to the registry happens under a lock on the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.desktopagent.controlcenter
{
    /// <summary>
    /// Per-process record: the id, its shell windows keyed by handle, and the Process object whose
    /// Exited event the handler subscribes to.
    /// </summary>
    public class ProcData
    {
        public int ProcessId;
        public Dictionary<IntPtr, WndData> ShellWindows;
        public Process NwbcProcess;           

        public bool ContainsWnd(IntPtr wndHandle)
        {
            return ShellWindows.ContainsKey(wndHandle);
        }
    }

    public class NwbcProcHandler
    {
        /// <summary>
        /// Keyed by process id, so a process is registered at most once. Locked by every method:
        /// process exits are reported on pool threads.
        /// </summary>
        private readonly Dictionary<int, ProcData> _nwbcProcesses;
        /// <summary>
        /// Invoked with no arguments after an exited process has been removed, on whatever thread
        /// raised the Exited event.
        /// </summary>
        public Action NwbcProcessExited;

        public NwbcProcHandler()
        {
            _nwbcProcesses = new Dictionary<int, ProcData>();
        }

        #region "New process handling"
        /// <summary>
        /// Returns true only for a non-negative id that is not yet registered and whose process can
        /// be found. Duplicate or negative ids return false. GetProcessById throws when no process
        /// has that id; the exception is caught and logged, and the method returns false.
        /// </summary>
        public bool AddNwbcProcess(int processId)
        {
            using (new Footprint())
            {
                try
                {
                    lock (_nwbcProcesses)
                    if ((!_nwbcProcesses.ContainsKey(processId)) && (processId >= 0))
                    {
                        ProcData newNwbcProcess = new ProcData()
                        {
                            ProcessId = processId,
                            ShellWindows = new Dictionary<IntPtr, WndData>()
                        };
                        
                        // This runs before the record is added to the dictionary, so a failed
                        // lookup leaves nothing registered.
                        newNwbcProcess.NwbcProcess = Process.GetProcessById(processId);
                        // Process raises Exited only when EnableRaisingEvents is true.
                        newNwbcProcess.NwbcProcess.EnableRaisingEvents = true;
                        newNwbcProcess.NwbcProcess.Exited += OnNwbcProcessExited;
                        _nwbcProcesses.Add(processId, newNwbcProcess);

                        Log.Verbose("New NWBC process with ID = " + processId + " registered in Desktop Agent. Current process count = " + _nwbcProcesses.Count);

                        return true;
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Failed to catch and add new Nwbc process in desktop agent: ", e.Message);
                }
                return false;
            }
        }

        private void OnNwbcProcessExited(object sender, EventArgs e)
        {
            // The sender is the Process object registered in AddNwbcProcess.
            Process nwbcProcess = (Process)(sender);
            if( nwbcProcess != null)
            {
                Log.Verbose("Nwbc process with ID " + nwbcProcess.Id + " has exited");
                // The entry is removed before the event fires, so subscribers already see the
                // lowered process count.
                RemoveNwbcProcess(nwbcProcess.Id);

                if (NwbcProcessExited != null)
                    NwbcProcessExited();
            }
        }

        /// <summary>
        /// Returns false for an id that is not registered or is negative. Otherwise it unsubscribes
        /// from the Process, disposes it, and drops the record.
        /// </summary>
        public bool RemoveNwbcProcess(int processId)
        {
            using (new Footprint())
            { 
                lock (_nwbcProcesses)
                if ((_nwbcProcesses.ContainsKey(processId)) && (processId >= 0))
                {
                    // Detached so the Process object no longer calls back into this handler after
                    // removal, then released.
                    _nwbcProcesses[processId].NwbcProcess.Exited -= OnNwbcProcessExited;
                    _nwbcProcesses[processId].NwbcProcess.Dispose();
                    _nwbcProcesses.Remove(processId);

                    Log.Verbose("NWBC process with ID = " + processId + " unregistered from Desktop Agent. Current process count = " + _nwbcProcesses.Count);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if this process already records the same window
        /// handle, and nothing here catches it. Returns false when the process is not registered.
        /// </summary>
        public bool AddWindowToProcess(int processId, WndData newWindow)
        {
            using (new Footprint())
            {
                lock (_nwbcProcesses)
                if ((_nwbcProcesses.ContainsKey(processId)) && (processId >= 0))
                {
                    // Keyed by the window's own handle, so the key and WndData.WndHandle always
                    // agree.
                    _nwbcProcesses[processId].ShellWindows.Add(newWindow.WndHandle, newWindow);

                    Log.Verbose("New NWBC shell window with handle = " + newWindow.WndHandle.ToString() + " added to existing process Id " + processId + ". Current window count = " + _nwbcProcesses[processId].ShellWindows.Count);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns true whenever the process is registered, even if the window was not among its
        /// windows. False means only that the process id is unknown or negative.
        /// </summary>
        public bool RemoveWindowFromProcess(int processId, WndData wnd)
        {
            using (new Footprint())
            {
                lock (_nwbcProcesses)
                if ((_nwbcProcesses.ContainsKey(processId)) && (processId >= 0))
                {
                    ProcData nwbcProcessData = _nwbcProcesses[processId];
                    if (nwbcProcessData != null)
                    {
                        // Only the handle is compared. Any WndData with the same handle removes
                        // the stored entry.
                        if (nwbcProcessData.ContainsWnd(wnd.WndHandle))
                        {
                            nwbcProcessData.ShellWindows.Remove(wnd.WndHandle);
                            Log.Verbose("NWBC shell window with handle = " + wnd.WndHandle.ToString() + " removed from existing process Id " + processId + ". Current window count = " + _nwbcProcesses[processId].ShellWindows.Count);

                        }
                    }
                    return true;
                }
                return false;
            }
        }
        #endregion

        public int GetProcessCount()
        {
            // Taken under the same lock as the other methods, so the count is not read while an
            // exit-driven removal is in progress.
            lock (_nwbcProcesses)
            return _nwbcProcesses.Count;
        }
    }
}
