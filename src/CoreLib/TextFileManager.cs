namespace CoreLib
{
    /// <summary>
    /// Defines a void callback that receives one file path string.
    /// </summary>
    public delegate void TextFileManager(string filePath);
}
