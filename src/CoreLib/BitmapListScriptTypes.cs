namespace CoreLib
{
    // BitmapList names these types only to give page scripts CLR access to their assembly.
    public class Debugger_
    {
    }

    public class Outliner
    {
    }

    public class Document
    {
    }
}
