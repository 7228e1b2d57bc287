/*
 * Untyped collection contract that clears, inserts objects, creates a new element, enumerates, and
 * reports an element name.
 */
using System.Collections;
using System.Collections.Generic;

namespace MetaUI
{
    public interface ISettingCollection
    {
        string ElementName { get; }
        void Clear();
        void Insert(object item);
        object CreateElement();
        IEnumerator GetEnumerator();
    }
}
