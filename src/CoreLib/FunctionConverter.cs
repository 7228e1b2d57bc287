/*
 * Holds a public static flag and a method that ignores its format and arguments.
 */
namespace CoreLib
{
    public static class FunctionConverter
    {
        public static bool reasonEnabled;
        static FunctionConverter()
        {
        }

        public static void RegisterCommand(string format, params object[] args)
        {
        }
    }
}
