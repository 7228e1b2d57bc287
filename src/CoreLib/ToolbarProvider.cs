/*
 * Byte-backed enum with two values, 0 and 1, stored in one byte.
 */
namespace CoreLib
{
    public enum ToolbarProvider : byte
    {
        reasonEnabled,
        previousAddress
    }
}
