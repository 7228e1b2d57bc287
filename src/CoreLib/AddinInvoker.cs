using System;

namespace CoreLib
{
    public delegate void AddinInvoker(Exception e);
}
