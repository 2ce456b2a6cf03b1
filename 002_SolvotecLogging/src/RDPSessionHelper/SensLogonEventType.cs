namespace Solvotec.Logging.RDPSessionHelper
{
    /// <summary>
    /// Kinds of session events raised by the Logon/Logoff SENS subscriber; PostShell fires once the
    /// user's desktop is visible.
    /// </summary>
    public enum SensLogonEventType
    {
        /// <summary>
        /// A logon event was raised by the Logon/Logoff SENS subscriber.
        /// </summary>
        Logon,

        /// <summary>
        /// A logoff event was raised by the Logon/Logoff SENS subscriber.
        /// </summary>
        Logoff,

        /// <summary>
        /// A session disconnection event was raised by the Logon/Logoff SENS subscriber.
        /// </summary>
        SessionDisconnect,
        /// <summary>
        /// A session reconnection event was raised by the Logon/Logoff SENS subscriber.
        /// </summary>
        SessionReconnect,
        /// <summary>
        /// Post-shell startup
        /// The NotifyPostShell method called when the user’s shell has been started. At this point the user’s desktop is visible, 
        /// and the user is likely to be able to start applications, but may not yet have permissions to do so.
        /// </summary>
        PostShell,
    }
}
