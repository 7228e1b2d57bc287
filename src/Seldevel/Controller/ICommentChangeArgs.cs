/*
 * Pairs a comment with a CommentAction, the same two values that ICollector.UpdateComment takes.
 */
namespace Seldevel.Controller
{
    using Seldevel.Model;
    using Remoting;
    using System;

    // Contracts are here for breakdown options
    [Contract(SemanticVersion = "0.0.1")]
    public interface ICommentChangeArgs
    {
        [Member(1)]
        IComment Comment { get; set; }

        [Member(2)]
        CommentAction Action { get; set; }
    }
}
