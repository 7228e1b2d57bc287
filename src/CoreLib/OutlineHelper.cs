namespace CoreLib
{
    internal sealed class OutlineHelper
    {
        /// <summary>
        /// Static StubType holder; one value is shared by all callers.
        /// </summary>
        internal static StubType reasonEnabled;
    }
}
