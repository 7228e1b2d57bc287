namespace CoreLib
{
    public delegate void ActivityStream();
}
