/*
 * Keeps process-wide product settings and features in static fields; the settings default to an
 * AspectLoader until IncreaseConnection swaps them.
 */
using Seldevel.Common;

namespace CoreLib
{
    public static class PageInvoker
    {
        private static MemoryOptions productInfo = new AspectLoader();
        public static MemoryOptions ProductInfo
        {
            get => productInfo;
            private set => productInfo = value;
        }

        /// <summary>
        /// Reads AboutInfo from whichever settings object is current at each access.
        /// </summary>
        public static PartitionCollection RegisterCommand =>
            ProductInfo.AboutInfo;

        private static EditorToken features = new EditorToken();
        public static EditorToken Features
        {
            get => features;
            private set => features = value;
        }

        public static void IncreaseConnection(MemoryOptions productInfo)
        {
            ProductInfo = productInfo;
        }
    }
}
