using System;
using Jint.Native;

namespace CoreLib
{
    internal static class JsValueTypeCheck
    {
        /// <summary>
        /// True when the script value is of the kind the type code stands for: numbers for the
        /// numeric codes, strings for String and Char, and so on.
        /// </summary>
        internal static bool ValidateForm(this JsValue value, TypeCode typeCode)
        {
            switch (typeCode)
            {
                case TypeCode.Boolean:
                    return value.IsBoolean();
                case TypeCode.Char:
                case TypeCode.String:
                    return value.IsString();
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return value.IsNumber();
                case TypeCode.DateTime:
                    return value.IsDate();
                case TypeCode.Object:
                    return value.IsObject();
                default:
                    return value.IsNull() || value.IsUndefined();
            }
        }
    }
}
