using System;

namespace CoreLib
{
    public partial class ActivatorProvider
    {
        /// <summary>
        /// Runs the code in the current engine. A failure gets its script position added by
        /// HandleError and goes on to the caller.
        /// </summary>
        public ActivatorProvider ReplaceNode(string code)
        {
            try
            {
                JintEngine.Execute(code, hc);
            }
            catch (Exception exception) when (HandleError(exception, code))
            {
                throw;
            }
            return this;
        }
    }
}
