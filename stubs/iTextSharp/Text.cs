// Stand-in for iTextSharp 5 (iTextSharp.text): the layout types PdfSigner2 draws a signature
// appearance with. Each one wraps the matching type of iTextSharp.LGPLv2.Core.
extern alias lgpl;

using System.Drawing.Imaging;
using System.IO;
using L = lgpl::iTextSharp.text;

namespace iTextSharp.text
{
    public class Rectangle
    {
        internal readonly L.Rectangle Inner;

        internal Rectangle(L.Rectangle inner)
        {
            Inner = inner;
        }

        public Rectangle(float urx, float ury) : this(new L.Rectangle(urx, ury))
        {
        }

        public Rectangle(float llx, float lly, float urx, float ury) : this(new L.Rectangle(llx, lly, urx, ury))
        {
        }

        public float Left { get { return Inner.Left; } }
        public float Right { get { return Inner.Right; } }
        public float Top { get { return Inner.Top; } }
        public float Bottom { get { return Inner.Bottom; } }
        public float Width { get { return Inner.Width; } }
        public float Height { get { return Inner.Height; } }
    }

    public class Image
    {
        internal readonly L.Image Inner;

        private Image(L.Image inner)
        {
            Inner = inner;
        }

        /// <summary>
        /// The picture is handed on as PNG bytes, which the underlying library parses itself.
        /// </summary>
        public static Image GetInstance(System.Drawing.Image image, ImageFormat format)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The format argument is ignored and the picture is always encoded as PNG, whereas
                // iTextSharp 5 saves it in the format given.
                image.Save(stream, ImageFormat.Png);
                return new Image(L.Image.GetInstance(stream.ToArray()));
            }
        }

        public void ScaleToFit(float fitWidth, float fitHeight)
        {
            Inner.ScaleToFit(fitWidth, fitHeight);
        }

        public float ScaledWidth { get { return Inner.ScaledWidth; } }
        public float ScaledHeight { get { return Inner.ScaledHeight; } }
    }

    public class Font
    {
        public const int NORMAL = L.Font.NORMAL;

        internal readonly L.Font Inner;

        public Font(iTextSharp.text.pdf.BaseFont bf, float size, int style)
        {
            Inner = new L.Font(bf.Inner, size, style);
        }

        public float CalculatedSize { get { return Inner.CalculatedSize; } }
    }

    public class Chunk
    {
        internal readonly L.Chunk Inner;

        public Chunk(Image image, float offsetX, float offsetY, bool changeLeading)
        {
            Inner = new L.Chunk(image.Inner, offsetX, offsetY, changeLeading);
        }
    }

    public class Phrase
    {
        internal readonly L.Phrase Inner;

        public Phrase(string str, Font font)
        {
            Inner = new L.Phrase(str, font.Inner);
        }
    }

    public class Paragraph
    {
        internal readonly L.Paragraph Inner;

        public Paragraph()
        {
            Inner = new L.Paragraph();
        }

        public Paragraph(float leading)
        {
            Inner = new L.Paragraph(leading);
        }

        public bool Add(Chunk chunk)
        {
            return Inner.Add(chunk.Inner);
        }
    }

    public static class Element
    {
        public const int ALIGN_LEFT = L.Element.ALIGN_LEFT;
        public const int ALIGN_RIGHT = L.Element.ALIGN_RIGHT;
        public const int ALIGN_JUSTIFIED = L.Element.ALIGN_JUSTIFIED;
        public const int ALIGN_MIDDLE = L.Element.ALIGN_MIDDLE;
    }
}

namespace iTextSharp.awt.geom
{
    /// <summary>
    /// The matrix [a b c d e f] that PdfTemplate.Transform concatenates to the template's CTM.
    /// </summary>
    public class AffineTransform
    {
        internal readonly float[] Matrix;

        public AffineTransform() : this(1, 0, 0, 1, 0, 0)
        {
        }

        public AffineTransform(double m00, double m10, double m01, double m11, double m02, double m12)
        {
            Matrix = new float[] { (float)m00, (float)m10, (float)m01, (float)m11, (float)m02, (float)m12 };
        }
    }
}
