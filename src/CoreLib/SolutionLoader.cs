namespace CoreLib
{
    internal sealed class SolutionLoader
    {
        internal static System.RuntimeTypeHandle RegisterCommand()
        {
            return typeof(System.Guid).TypeHandle;
        }
    }
}
