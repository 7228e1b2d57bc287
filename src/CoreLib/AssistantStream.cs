namespace CoreLib
{
    internal sealed class AssistantStream
    {
        internal static Jint.Native.JsValue[] RegisterCommand(int reasonEnabled)
        {
            return new Jint.Native.JsValue[reasonEnabled];
        }
    }
}
