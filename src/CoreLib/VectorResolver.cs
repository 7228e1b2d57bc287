/*
 * Defines a void callback that receives a single message string.
 */
namespace CoreLib
{
    public delegate void VectorResolver(string message);
}
