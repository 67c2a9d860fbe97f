namespace WelteMex.Core
{
    /// <summary>
    /// The core state is an information returned only on a get method
    /// This is to obtain the current state of the core
    /// </summary>
    public enum CoreState
    {
        /// <summary>
        /// When a core is set to idle, there is not activity generating latency occurring with the hardware
        /// </summary>
        Idle = 0,
        /// <summary>
        /// When the core is set to active it is actively running the Q-Sys design
        /// </summary>
        Active = 1,
        /// <summary>
        /// When a core is set to standby, audio, video and control continue to run without issue but others are not running
        /// Examples of those other functions could include front panel, application that perform long fuse loading
        /// data, or could cause a short interruption in the Q-Sys design brought on by some other high impact function
        /// </summary>
        Standby  = 2
    }
}
