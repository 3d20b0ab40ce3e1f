namespace Bindings
{
    /// <summary>
    /// Kind of a DisplayEntry row: a line's header or one change under it.
    /// </summary>
    internal enum ToggleState
    {
        LineHeader,
        Change
    }

    /// <summary>
    /// Direction of a pending file switch; None is the default value.
    /// </summary>
    internal enum ZoomLevel
    {
        None,
        Previous,
        Next
    }
}
