namespace Bindings
{
    /// <summary>
    /// Side of the anchor a placement goes on.
    /// </summary>
    internal enum ConnectionState2
    {
        Above,
        Below
    }
}
