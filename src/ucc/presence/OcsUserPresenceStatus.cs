namespace com.siemens.symphonia.ucc.presence
{
    /// <summary>
    /// Server availability codes; each status covers a band ending just below the next constant, so
    /// compare by range, not equality.
    /// </summary>
    public static class OcsUserPresenceStatus
    {
        // This can be expressed in OCS both as 3500 and 6500.
        public const int AVAILABLE = 3500;

        // This can be expressed in OCS both as 6500 and 9500.
        public const int BUSY = 6500;

        // This can be expressed in OCS both as 9500 and 12500.
        public const int DND = 9500;

        // This can be expressed in OCS both as 12500 and 15500.
        public const int BE_RIGHTBACK = 12500;

        // This can be expressed in OCS both as 15500 and 18500.
        public const int AWAY = 15500;

        // This can be expressed in OCS both as 18000 and 18500.
        public const int OFFLINE = 18500;
        /// <summary>
        /// Second code the server uses for offline, alongside 18500.
        /// </summary>
        public const int OFFLINE_2 = 18000;

        /// <summary>
        /// Marks a missing or unparsable availability value.
        /// </summary>
        public const int UNKNOWN = -1;

        /// <summary>
        /// Idle variants lie inside the available and busy bands respectively.
        /// </summary>
        public const int IDLE_ONLINE = 5000;
        public const int IDLE_BUSY = 8000;
    }
}
