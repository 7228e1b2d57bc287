namespace CoreLib
{
    public interface EditorResolver
    {
        void RegisterCommand();
    }
}
