using System;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;

namespace com.sap.nw.nwbc.desktopagent.pipe
{
    /// <summary>
    /// One connected client of the agent's pipe: the server instance it talks on, the pipe back to
    /// it, and the windows it has announced.
    /// </summary>
    public class NdaPipeHandler
    {
        public NdaPipeHandler(SafeFileHandle hPipe)
        {
            Handle = hPipe;
            WndHandles = new List<IntPtr>();
        }

        /// <summary>
        /// The server's pipe instance connected to this client.
        /// </summary>
        public SafeFileHandle Handle { get; private set; }

        public NdaPipeClient Client { get; set; }

        public string ConnectionName { get; set; }

        public List<IntPtr> WndHandles { get; private set; }

        public void AddWndHandle(IntPtr wndHandle)
        {
            WndHandles.Add(wndHandle);
        }

        public void RemoveWndHandle(IntPtr wndHandle)
        {
            WndHandles.Remove(wndHandle);
        }

        public bool ConnectedTo(IntPtr wndHandle)
        {
            return WndHandles.Contains(wndHandle);
        }

        public void DisposeClientPipe()
        {
            Client.Dispose();
        }
    }

    /// <summary>
    /// The connected clients. Reader threads add and remove while others enumerate, so every access
    /// locks and enumeration runs over a copy.
    /// </summary>
    public class NdaPipeHandlerCollection
    {
        private readonly List<NdaPipeHandler> _handlers = new List<NdaPipeHandler>();

        /// <summary>
        /// The handler of that pipe instance, null when there is none.
        /// </summary>
        public NdaPipeHandler this[SafeFileHandle hPipe]
        {
            get
            {
                lock (_handlers)
                {
                    return _handlers.Find(h => h.Handle.DangerousGetHandle() == hPipe.DangerousGetHandle());
                }
            }
        }

        public void Add(NdaPipeHandler handler)
        {
            lock (_handlers)
            {
                _handlers.Add(handler);
            }
        }

        public void Remove(NdaPipeHandler handler)
        {
            lock (_handlers)
            {
                _handlers.Remove(handler);
            }
        }

        public bool Contains(NdaPipeHandler handler)
        {
            lock (_handlers)
            {
                return _handlers.Contains(handler);
            }
        }

        public List<NdaPipeHandler>.Enumerator GetEnumerator()
        {
            lock (_handlers)
            {
                return new List<NdaPipeHandler>(_handlers).GetEnumerator();
            }
        }
    }
} // namespace com.sap.nw.nwbc.desktopagent.pipe
