namespace library.briritix
{
    /// <summary>
    /// Connection state reported for the device.
    /// </summary>
    public enum BririTixStatusType
    {
        CONNECT,
        DISCONNECT,
    }

    /// <summary>
    /// Selects whether the data stream carries processed or raw sensor values.
    /// </summary>
    public enum BririTixStreamType
    {
        PROCESSED,
        RAW,
    }
}
