namespace Seldevel.Model
{
    using System;
    using Remoting;

    /// <summary>
    /// A user comment at a point of a trace session. CommentID names it within the session,
    /// DbID is its row in the session file.
    /// </summary>
    [Contract(SemanticVersion = "0.0.1")]
    public interface IComment
    {
        [Member(1)]
        int DbID { get; set; }

        [Member(2)]
        long CommentID { get; set; }

        [Member(3)]
        DateTime Date { get; set; }

        [Member(4)]
        string Contents { get; set; }
    }
}
