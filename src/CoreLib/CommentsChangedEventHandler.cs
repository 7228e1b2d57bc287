/*
 * Defines a void callback that takes one ICommentChangeArgs argument.
 */
using Seldevel.Controller;

namespace CoreLib
{
    public delegate void CommentsChangedEventHandler(ICommentChangeArgs args);
}
