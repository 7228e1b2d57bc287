namespace CoreLib
{
    internal sealed class OutlineStream
    {
        internal static FormEventArgs RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as FormEventArgs;
        }
    }
}
