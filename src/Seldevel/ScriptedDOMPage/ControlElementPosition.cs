/*
 * Position given by two double coordinates, set only by the constructor, with value equality.
 * Equals compares X and then Y through object.Equals on the boxed doubles, so two NaN coordinates
 * count as equal, unlike with the double == operator. GetHashCode hashes the same pair as a tuple,
 * so equal positions hash alike. The == and != operators go through Equals once nulls are handled.
 */
using System;

namespace Seldevel.ScriptedDOMPage
{
    public class ControlElementPosition
    {
        public ControlElementPosition(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; private set; }
        public double Y { get; private set; }

        public override bool Equals(object obj)
        {
            if (obj == null || (obj as ControlElementPosition) is null)
            {
                return false;
            }
            if (object.Equals(((ControlElementPosition)obj).X, this.X))
                return object.Equals(((ControlElementPosition)obj).Y, this.Y);

            return false;
        }

        public override int GetHashCode()
        {
            return (this.X, this.Y).GetHashCode();
        }

        public static bool operator ==(ControlElementPosition a, ControlElementPosition b)
        {
            // Two nulls are equal, and exactly one null is unequal, so Equals is only reached with
            // both sides non-null.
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

        public static bool operator !=(ControlElementPosition a, ControlElementPosition b)
        {
            return !(a == b);
        }
    }
}
