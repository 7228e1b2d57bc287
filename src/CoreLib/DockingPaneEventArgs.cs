namespace CoreLib
{
    /// <summary>
    /// Named only by typeof in the list of types a page script engine is built with (ReferenceContext,
    /// MemoryContext), which lets scripts reach this assembly; no member is used.
    /// </summary>
    internal sealed class DockingPaneEventArgs
    {
    }
}
