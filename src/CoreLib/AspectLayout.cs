using System;

namespace CoreLib
{
    public delegate void AspectLayout(Exception exception, String collectorID);
}
