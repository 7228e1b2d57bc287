/*
 * Width and height pair of doubles with value equality built the same way as
 * ControlElementPosition: Equals compares both values through object.Equals, and GetHashCode uses
 * the matching tuple hash. The == and != operators treat two nulls as equal. ToString formats with
 * the current culture, so a size of 3.5 by 2 prints "3.5,2", or "3,5,2" where the decimal
 * separator is a comma.
 */
using System;

namespace Seldevel.ScriptedDOMPage
{
    public class ControlElementSize
    {
        public ControlElementSize(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; private set; }
        public double Height { get; private set; }

        public override string ToString()
        {
            return string.Format("{0},{1}", Width, Height);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || (obj as ControlElementSize) is null)
            {
                return false;
            }
            if (object.Equals(((ControlElementSize)obj).Width, this.Width))
                return object.Equals(((ControlElementSize)obj).Height, this.Height);

            return false;
        }

        public override int GetHashCode()
        {
            return (this.Width, this.Height).GetHashCode();
        }

        public static bool operator ==(ControlElementSize a, ControlElementSize b)
        {
            if (a is null)
            {
                if (b is null)
                {
                    // null == null = true.
                    return true;
                }
            }
            if (a is null || b is null)
            {
                return false;
            }

            return a.Equals(b);
        }

        public static bool operator !=(ControlElementSize a, ControlElementSize b)
        {
            return !(a == b);
        }
    }
}
