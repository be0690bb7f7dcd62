/*
 * Checks that a dragged rectangle becomes signature placement values, first on a rotated page at
 * zoom 0.75, then on the upright second page of another opened file.
 */
using System.Drawing;
using VELTARA.PdfViewer;
using Xunit;

namespace CryptoLib02.Tests
{
    public class ViewerTests
    {
        [Fact]
        public void DraggedRectangleMapsToPdfCoordinatesOfARotatedPage()
        {
            string folder = TestFiles.NewFolder();
            PdfViewer viewer = new PdfViewer();
            viewer.OpenFile(TestFiles.Pdf(folder, "r.pdf", 90, "Ngang"), false);
            viewer.Zoom = 0.75f;
            AddSignatureEventArgs turned = viewer.ToSignature(0, new Rectangle(100, 200, 140, 55));
            // Index 0 reports page 1, and the 140 by 55 drag reports width 55, height 140.
            Assert.Equal(new[] { 1, 200, 100, 55, 140, 1 }, new[] { turned.PageIndex, turned.Llx, turned.Lly, turned.Width, turned.Height, turned.Rotation });

            viewer.OpenFile(TestFiles.Pdf(folder, "p.pdf", 0, "Doc", "Doc"), false);
            AddSignatureEventArgs upright = viewer.ToSignature(1, new Rectangle(100, 200, 140, 55));
            // Unlike the rotated case, width and height keep their order here.
            Assert.Equal(new[] { 2, 100, 587, 140, 55, 0 }, new[] { upright.PageIndex, upright.Llx, upright.Lly, upright.Width, upright.Height, upright.Rotation });
        }
    }
}
