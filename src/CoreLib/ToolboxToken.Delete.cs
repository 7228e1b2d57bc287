using System;
using System.IO;
using System.Threading;

namespace CoreLib
{
    public partial class ToolboxToken
    {
        /// <summary>
        /// Deletes a file. When it is still in use and retry is set, the path is queued and a
        /// background task keeps trying until the delete succeeds or the file is gone.
        /// </summary>
        public static bool ShowIcon(string path, bool retry)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return true;
            }
            catch (IOException)
            {
                if (!retry)
                    throw;
            }
            catch (UnauthorizedAccessException)
            {
                if (!retry)
                    throw;
            }
            lock (abh)
            {
                abg.Add(path);
                new ToolboxToken().InsertToolbar(path);
            }
            return false;
        }

        private void QuoteForm()
        {
            foreach (string path in abg.GetConsumingEnumerable())
            {
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception)
                {
                    // Still held open elsewhere; try again after a pause.
                    Thread.Sleep(1000);
                    if (File.Exists(path))
                    {
                        abg.Add(path);
                    }
                }
            }
        }
    }
}
