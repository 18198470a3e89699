using System.Drawing;
using System.Drawing.Drawing2D;

namespace LanveVan
{
    public static class ImageEnhancer
    {
        /// <summary>
        /// A capsule (pill) filling r: two half-circle ends of radius half the smaller side,
        /// joined by straight edges. The caller disposes the path.
        /// </summary>
        public static GraphicsPath CreateTrueCapsule(RectangleF r)
        {
            float d = System.Math.Min(r.Width, r.Height);
            GraphicsPath path = new GraphicsPath();
            if (r.Width >= r.Height)
            {
                path.AddArc(r.Left, r.Top, d, d, 90, 180);
                path.AddArc(r.Right - d, r.Top, d, d, 270, 180);
            }
            else
            {
                path.AddArc(r.Left, r.Top, d, d, 180, 180);
                path.AddArc(r.Left, r.Bottom - d, d, d, 0, 180);
            }
            path.CloseFigure();
            return path;
        }
    }
}
