namespace caltatra.UwpDevTools.Communication.InterfaceControl
{
    /// <summary>
    /// Status codes used for remote job processing
    /// </summary>
    public enum ReaderState
    {
        /// <summary>
        /// Members take the implicit values 0 to 3, so inserting a member shifts the numeric value
        /// of every later one.
        /// </summary>
        READER_CONNECTED,
        READER_DISCONNECTED,
        PORT_NOT_VALID,
        ERROR
    }

    /// <summary>
    /// Baudrates to set for the serial connection settings
    /// </summary>
    public struct Baudrates
    {
        public const int Baud9600 = 9600;
        public const int Baud57600 = 57600;
        public const int Baud115200 = 115200;
    }

    /// <summary>
    /// Battery status
    /// </summary>
    public enum BatStatus
    {
        UNKNOWN,
        PERFECT,
        GOOD,
        MEDIUM,
        LOW
    }

    /// <summary>
    /// Typical command names
    /// </summary>
    public struct TypicalCommandNames
    {
        public const string WAIT = "WAIT";
        public const string PORT_OPEN = "PORT OPEN";
        public const string PORT_CLOSE = "PORT CLOSE";
        /// <summary>
        /// PCanBusController appends REPEAT_ALL as the last command of its detect and scan command
        /// lists.
        /// </summary>
        public const string REPEAT_ALL = "REPEAT_ALL";
        public const string DISPOSE = "DISPOSE";
        public const string RECEIVE_ONLY = "RECEIVE ONLY";
    }
}
