using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.runtime.implementation
{
    public static class SyntheticRuntime
    {
        /// <summary>
        /// One shared connection without landscape service; users fill in Name and SystemId.
        /// </summary>
        public static readonly Connection TEMP_CONNECTION = new Connection();
    }
} // namespace com.sap.nw.nwbc.runtime.implementation
