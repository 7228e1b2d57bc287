// Replaces the NGraphics package (not served): the path operations the renderers build lines and
// triangles from, drawing through SkiaSharp (see ImageCanvas.cs).
using SkiaSharp;

namespace NGraphics
{
    public abstract class PathOp
    {
        internal abstract void AddTo(SKPathBuilder path);
    }

    public class MoveTo : PathOp
    {
        private readonly Point point;

        public MoveTo(double x, double y)
        {
            point = new Point(x, y);
        }

        internal override void AddTo(SKPathBuilder path)
        {
            path.MoveTo((float)point.X, (float)point.Y);
        }
    }

    public class LineTo : PathOp
    {
        private readonly Point point;

        public LineTo(double x, double y)
        {
            point = new Point(x, y);
        }

        internal override void AddTo(SKPathBuilder path)
        {
            path.LineTo((float)point.X, (float)point.Y);
        }
    }
}
