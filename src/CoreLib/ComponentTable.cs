/*
 * Provides the ReferenceAttribute base with a command string looked up by number, and declares no
 * parameters because QuoteForm is empty.
 */
namespace CoreLib
{
    public class ComponentTable : ReferenceAttribute
    {
        public ComponentTable()
        {
        }

        protected override void QuoteForm()
        {
        }

        protected override string RegisterCommand
        {
            get
            {
                return EditorOptions.RegisterCommand(45969);
            }
        }
    }
}
