namespace Seldevel.Model
{
    /// <summary>
    /// What UpdateComment does with the comment it is given.
    /// </summary>
    public enum CommentAction
    {
        Create
    }
}
