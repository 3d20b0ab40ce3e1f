namespace Bindings
{
    /// <summary>
    /// Inactive is the default value, so a new instance starts inactive.
    /// </summary>
    internal enum ConnectionState2
    {
        Inactive,
        Active
    }
}
