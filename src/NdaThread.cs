using System;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.desktopagent.NDA
{
    public static class Thread
    {
        /// <summary>
        /// Runs the task on a pool thread after the delay; an exception inside it is logged.
        /// </summary>
        public static void BeginRun(Task task, int delay = 0, string description = null)
        {
            var state = new TaskState { Description = description };
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    if (delay > 0)
                    {
                        System.Threading.Thread.Sleep(delay);
                    }
                    task.Run(state);
                }
                catch (Exception e)
                {
                    Log.LogException(e, "Task failed: " + description);
                }
            });
        }
    }
}
