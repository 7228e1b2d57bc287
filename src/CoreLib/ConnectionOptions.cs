namespace CoreLib
{
    public delegate void ConnectionOptions();
}
