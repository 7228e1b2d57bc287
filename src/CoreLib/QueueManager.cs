/*
 * Twelve read-only strings, each fetched by number from EditorOptions.RegisterCommand once, when
 * the class is first used. The class only exposes these strings and holds no other state.
 */
namespace CoreLib
{
    public static class QueueManager
    {
        /// <summary>
        /// These names repeat field names in PathContext but are unrelated: here they are strings
        /// rather than converters, and they use different lookup numbers.
        /// </summary>
        public static readonly string reasonEnabled = EditorOptions.RegisterCommand(77479);

        public static readonly string previousAddress = EditorOptions.RegisterCommand(77534);

        public static readonly string dataMap = EditorOptions.RegisterCommand(77615);

        public static readonly string categoryEnabled = EditorOptions.RegisterCommand(77680);

        public static readonly string lockCache = EditorOptions.RegisterCommand(77753);

        public static readonly string queryCollection = EditorOptions.RegisterCommand(77899);

        public static readonly string currentGenerator = EditorOptions.RegisterCommand(78035);

        public static readonly string lastUserData = EditorOptions.RegisterCommand(78100);

        public static readonly string optionsSet = EditorOptions.RegisterCommand(78181);

        public static readonly string parentContainer = EditorOptions.RegisterCommand(78264);

        public static readonly string nextManager = EditorOptions.RegisterCommand(78343);

        public static readonly string colorCollection = EditorOptions.RegisterCommand(78428);
    }
}
