namespace com.sap.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// The landscape entry a connection comes from; GUID is its id in the landscape file.
    /// </summary>
    public class LandscapeService
    {
        public string GUID { get; internal set; }
    }

    public class ConnectionStatus
    {
        public ConnectionState State { get; internal set; }
    }

    /// <summary>
    /// A connection of the runtime. LandscapeService is null for a connection that is not read
    /// from the landscape file.
    /// </summary>
    public class Connection
    {
        public string Name { get; set; }
        public string SystemId { get; set; }
        public string Url { get; internal set; }
        public ConnectionType Type { get; internal set; }
        public string Client { get; internal set; }
        public string CurrentUser { get; internal set; }
        public string Language { get; internal set; }
        public LandscapeService LandscapeService { get; internal set; }
        public ConnectionStatus Status { get; } = new ConnectionStatus();

        public void SetStatus(ConnectionState state)
        {
            Status.State = state;
        }

        public override string ToString()
        {
            return string.Format("{0} (id {1}, system {2}, url {3}, type {4}, client {5}, user {6}, language {7}, state {8})",
                Name, (LandscapeService != null) ? LandscapeService.GUID : "", SystemId, Url, Type, Client, CurrentUser,
                Language, Status.State);
        }
    }
} // namespace com.sap.nw.nwbc.model.api.runtime
