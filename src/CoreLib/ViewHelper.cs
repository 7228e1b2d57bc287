/*
 * Read-only interface identifying an item by ID and display name.
 */
namespace CoreLib
{
    public interface ViewHelper
    {
        string ID { get; }
        string DisplayName { get; }
    }
}
