/*
 * States and types of a runtime connection; each enum's first member is its default value.
 */
namespace com.sap.nw.nwbc.model.api.runtime
{
    public enum ConnectionState
    {
        NOT_CONNECTED,
        Connected,
        Closed
    }

    public enum ConnectionType
    {
        INVALID,
        SAP_SYSTEM
    }
} // namespace com.sap.nw.nwbc.model.api.runtime
