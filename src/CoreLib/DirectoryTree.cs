namespace CoreLib
{
    public delegate void DirectoryTree(FileHelper args);
}
