namespace ValvaVio.Instrumentation
{
    public enum ValvaVioServerResponse
    {
        /// <summary>
        /// Values are positional, so adding or reordering members changes the numbers any native
        /// mapping relies on.
        /// </summary>
        Unknown,         // Unknown response code from OboeUnmanaged
        Ok,              // The server is here and processing events
        TryLater,        // The server is here, but not ready to process traces yet
        LimitExceeded,   // The server is here, but denies access because one of the limits was exceeded
        InvalidApiKey,   // The client isn't correctly configured ot the valvavio.config file doesn't exist.
        ConnectError     // The server is gone...
    }

    public enum TracingModes
    {
        /// <summary>
        /// NotSet (-1) means no override, so the global configuration applies.
        /// </summary>
        NotSet = -1,
        Disabled = 0,
        Enabled = 1
    }
    
    /// <summary>
    /// Stored as a byte, so the values must stay within 0 to 255.
    /// </summary>
    public enum BackTraces : byte
    {
        Disabled = 0,
        ErrorsOnly = 1,
        EnabledAll = 2
    }

    public enum SanitizeMode : int
    {
        Disabled,       // leave the SQL as is
        /// <summary>
        /// Auto resolves to DropDoubleQuoted or Disabled depending on the API mode.
        /// </summary>
        Auto,           // in AO APM API gets set to DropDoubleQuoted, otherwise Disabled.
        DropDoubleQuoted,  // drop double quoted symbols 
        KeepDoubleQuoted, // keep double quoted symbols
    }

    public enum LoggedTraceId: int
    {
        None,
        All,
        SampledOnly
    }
    
    public enum MetricTiming: int {
        NoTiming,
        Duration,
    }

    public enum TransactionSettingType
    {
        NotSet = -1,
        Url = 0,
        TransactionName = 1
    }

    public enum TriggerTraceModes
    {
        NotSet = -1,
        Disabled = 0,
        Enabled = 1
    }
}
