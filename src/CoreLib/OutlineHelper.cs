namespace CoreLib
{
    internal sealed class OutlineHelper
    {
        /// <summary>
        /// Static StatDefList holder; one value is shared by all callers.
        /// </summary>
        internal static StatDefList reasonEnabled;
    }
}
