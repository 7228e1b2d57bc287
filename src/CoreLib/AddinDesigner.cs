namespace CoreLib
{
    internal sealed class AddinDesigner
    {
        internal static TemplateInvoker reasonEnabled;
    }
}
