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

    /// <summary>
    /// Device state that the service sends in a STATUS message.
    /// </summary>
    public enum BririTixServiceStatus
    {
        CONNECTED,
        DISCONNECTED,
    }

    /// <summary>
    /// Device state that a client reads from a STATUS message; the numbers match
    /// BririTixServiceStatus.
    /// </summary>
    public enum BririTixDeviceStatus
    {
        CONNECTED,
        DISCONNECTED,
    }
}
