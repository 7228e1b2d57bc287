namespace CoreLib
{
    internal sealed class FunctionInvoker
    {
        internal static PackageService reasonEnabled;
    }
}
