namespace CoreLib
{
    internal sealed class ControlHelper
    {
        internal static Seldevel.Model.IHostStatDef RegisterCommand(object reasonEnabled)
        {
            return reasonEnabled as Seldevel.Model.IHostStatDef;
        }
    }
}
