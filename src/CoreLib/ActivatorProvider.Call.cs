using Jint.Native;

namespace CoreLib
{
    public partial class ActivatorProvider
    {
        /// <summary>
        /// Calls a script function by name; script errors reach the caller.
        /// </summary>
        public JsValue DisconnectCondition(string functionName, object[] arguments)
        {
            return JintEngine.Invoke(functionName, arguments);
        }
    }
}
