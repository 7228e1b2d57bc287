using System.Collections.Generic;
using CoreLib;

namespace CoreLib
{
    public class FileStream
    {
        public List<PageManager> reasonEnabled = new List<PageManager>();

        public long size = -1L;

        public string path = string.Empty;
    }
}
