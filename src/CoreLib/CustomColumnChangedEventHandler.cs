/*
 * Defines a parameterless void callback, so handlers receive no change details.
 */
namespace CoreLib
{
    public delegate void CustomColumnChangedEventHandler();
}
