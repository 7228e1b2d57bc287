/*
 * Lists setting value kinds; None is 0 and the default, followed by string, bool, integer widths,
 * floating types, DateTime, Timespan and List.
 */
using System;
using System.Collections.Generic;

namespace MetaUI
{
    public enum MetaSettingType
    {
        None,
        String,
        Bool,
        Int16,
        Int32,
        Int64,
        UInt16,
        UInt32,
        UInt64,
        Float,
        Double,
        Decimal,
        DateTime,
        Timespan,
        List,
    }
}
