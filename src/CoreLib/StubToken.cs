namespace CoreLib
{
    internal sealed class StubToken
    {
        internal static System.RuntimeTypeHandle RegisterCommand()
        {
            return typeof(string).TypeHandle;
        }
    }
}
