namespace ClassLibraryShared
{
    /// <summary>
    /// Where a session's program comes from. A session started through the MED-PC DLL is a MED-PC
    /// session, and a script loaded here runs as a local script, so those names share one value.
    /// </summary>
    public enum LocalOrRemote
    {
        LocalScripted,
        LocalNoScript,
        LocalMedPC,
        LocalMatlab,
        Remote,
        RunningRemote,
        LOCAL_USING_MPC_IV_DLL = LocalMedPC,
        RunningLocal = LocalScripted,
    }
}
