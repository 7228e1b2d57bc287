using System;

namespace CoreLib
{
    /// <summary>
    /// Defines a void callback that receives one Exception argument.
    /// </summary>
    public delegate void TextFileSerializer(Exception exception);
}
