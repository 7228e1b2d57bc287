using System;
using System.Collections;
using System.Data;

namespace CoreLib
{
    /// <summary>
    /// IDataReader extension adding one read-only bool alongside disposal, record access and
    /// enumeration.
    /// </summary>
    public interface PageEditor : IDataReader, IDisposable, IDataRecord, IEnumerable
    {
        bool RegisterCommand { get; }
    }
}
