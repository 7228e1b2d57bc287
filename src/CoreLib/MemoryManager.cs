using System;

namespace CoreLib
{
    public delegate void MemoryManager(String sessionID);
}
