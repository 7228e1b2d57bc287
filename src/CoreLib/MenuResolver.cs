/*
 * Interface exposing a long property, a parameterless void method, and a method returning a List
 * of OutlineConverter for an int and two DateTimes.
 */
using System;
using System.Collections.Generic;

namespace CoreLib
{
    public interface MenuResolver
    {
        long RegisterCommand { get; }
        List<OutlineConverter> IncreaseConnection(int reasonEnabled, DateTime previousAddress, DateTime dataMap);
        void QuoteForm();
    }
}
