namespace CoreLib
{
    /// <summary>
    /// The product's feature set, held by PageInvoker.Features; no member of it is read yet.
    /// </summary>
    public class EditorToken
    {
    }
}
