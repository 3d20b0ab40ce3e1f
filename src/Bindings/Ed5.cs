namespace Bindings
{
    /// <summary>
    /// Two-state switch for bindings. Disabled is the default value.
    /// </summary>
    internal enum ToggleState
    {
        Disabled,
        Enabled
    }

    /// <summary>
    /// Order runs Low to High, so comparisons depend on the declaration order.
    /// </summary>
    internal enum ZoomLevel
    {
        Low,
        Medium,
        High
    }
}
