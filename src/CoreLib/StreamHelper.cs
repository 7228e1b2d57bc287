/*
 * Pairs a file name with a file path as two strings that can be set independently. Nothing checks
 * them for null or against each other.
 */
namespace CoreLib
{
    public class StreamHelper
    {
        private string fileName;
        private string filePath;

        public StreamHelper(string fileName, string filePath)
        {
            FileName = fileName;
            FilePath = filePath;
        }

        public string FileName
        {
            get { return this.fileName; }
            set { this.fileName = value; }
        }

        public string FilePath
        {
            get { return this.filePath; }
            set { this.filePath = value; }
        }
    }
}
