/*
 * Callback receiving a summary unique ID and a new name string.
 */
namespace CoreLib
{
    public delegate void PluginList(string summaryUniqueID, string newName);
}
