namespace com.sap.nw.nwbc.util
{
    public delegate void TaskHandler(TaskState state, object[] args);

    /// <summary>
    /// A piece of work that NDA.Thread runs on a pool thread.
    /// </summary>
    public class Task
    {
        private readonly TaskHandler _handler;
        private readonly object[] _args;

        public Task(TaskHandler handler, params object[] args)
        {
            _handler = handler;
            _args = args;
        }

        public void Run(TaskState state)
        {
            _handler(state, _args);
        }
    }

    public class TaskState
    {
        public string Description { get; set; }
    }
}
