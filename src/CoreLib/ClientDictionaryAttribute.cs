/*
 * Marker attribute with no data that tags properties of AlertTemplateDataSource.
 */
using System;

namespace CoreLib
{
    public class ClientDictionaryAttribute : Attribute
    {
        public ClientDictionaryAttribute()
        {
        }
    }
}
