namespace SVNLib
{
    /// <summary>
    /// Service control actions; ServiceManager calls the WMI method named after the value plus
    /// "Service".
    /// </summary>
    public enum WebServiceStates
    {
        Start,
        Stop
    }
}
