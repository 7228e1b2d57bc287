namespace CoreLib
{
    internal sealed class MenuItemLayout
    {
        internal static bool RegisterCommand(System.DateTime reasonEnabled, System.DateTime previousAddress)
        {
            return reasonEnabled == previousAddress;
        }

        internal static bool CompareDateTimes(System.DateTime reasonEnabled, System.DateTime previousAddress)
        {
            return RegisterCommand(reasonEnabled, previousAddress);
        }
    }
}
