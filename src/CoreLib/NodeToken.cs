/*
 * Defines a void callback that receives only the sender object.
 */
namespace CoreLib
{
    public delegate void NodeToken(object sender);
}
