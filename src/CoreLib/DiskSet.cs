namespace CoreLib
{
    public delegate void DiskSet();
}
