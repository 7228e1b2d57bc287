using System.Collections.Generic;

namespace CoreLib.Net.MagHubShared
{
    /// <summary>
    /// Named values of any type. The settings tree shows each entry as a child setting named by its
    /// key and writes the children back by key.
    /// </summary>
    public class VasDictionary : Dictionary<string, object>
    {
    }
}
