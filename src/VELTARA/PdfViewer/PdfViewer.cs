// Drawing a PDF page is a renderer's work, which this project does not rebuild: this viewer is a
// plain stand-in that draws each page as a blank frame of the page's size and rotation (read
// through PdfReader), with page scrolling and zoom. Placing a signature (dragging a rectangle on
// a page) and verifying the file's signatures are real.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using PdfSigning;

namespace VELTARA.PdfViewer
{
    public enum ImageRotation
    {
        Rotate0,
        Rotate90,
        Rotate180,
        Rotate270
    }

    /// <summary>
    /// The summary SignatureVerified reports: NoSignature when the file has no signature fields,
    /// Error once any verifier errors or aborts, CorruptedSignature when one reports tampering and
    /// none has errored, and ValidSignature otherwise.
    /// </summary>
    public enum VerifyStatus
    {
        NoSignature,
        ValidSignature,
        CorruptedSignature,
        Error
    }

    public class SignatureVerifiedEventArgs : EventArgs
    {
        public SignatureVerifiedEventArgs(VerifyStatus verifyStatus)
        {
            VerifyStatus = verifyStatus;
        }

        public VerifyStatus VerifyStatus { get; private set; }
    }

    /// <summary>
    /// A rectangle the user dragged on a page, in the page's PDF coordinates (points from the
    /// bottom-left of the unrotated page); Rotation is the page's rotation in quarter turns.
    /// </summary>
    public class AddSignatureEventArgs : EventArgs
    {
        public AddSignatureEventArgs(int pageIndex, int llx, int lly, int width, int height, int rotation)
        {
            PageIndex = pageIndex;
            Llx = llx;
            Lly = lly;
            Width = width;
            Height = height;
            Rotation = rotation;
        }

        public int PageIndex { get; private set; }
        public int Llx { get; private set; }
        public int Lly { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Rotation { get; private set; }
    }

    public delegate void SignatureVerifiedEventHandler(object sender, SignatureVerifiedEventArgs e);

    public delegate void AddSignatureEventHandler(object sender, AddSignatureEventArgs e);

    public class PdfViewer : ScrollableControl
    {
        /// <summary>
        /// Screen pixels per PDF point at 96 dpi, so 96/72 ≈ 1.333: a page 612 points wide is 816
        /// pixels wide at zoom 1.
        /// </summary>
        private const float PixelsPerPoint = 96f / 72f;

        /// <summary>
        /// The page size in points and the page's own rotation in quarter turns (0 to 3), as read
        /// from the file.
        /// </summary>
        private class PageInfo
        {
            public float Width;
            public float Height;
            public int Rotation;
        }

        private readonly List<PageInfo> pages = new List<PageInfo>();
        /// <summary>
        /// Verifiers not yet started; each one's Completed handler starts the next, so only one
        /// runs at a time.
        /// </summary>
        private readonly Queue<SignatureVerifier> pendingVerifiers = new Queue<SignatureVerifier>();
        private string fileName;
        private float zoom = 1f;
        /// <summary>
        /// Running summary over the current file's signatures; reset to ValidSignature when
        /// verification starts.
        /// </summary>
        private VerifyStatus verifyStatus;
        /// <summary>
        /// Index of the page being dragged on, or -1 when no drag is in progress; dragStart and
        /// dragRect are in pixels relative to that page's top-left corner.
        /// </summary>
        private int dragPage = -1;
        private Point dragStart;
        private Rectangle dragRect;

        public PdfViewer()
        {
            DoubleBuffered = true;
            AutoScroll = true;
            BackColor = SystemColors.ControlDark;
            MaxZoomFactor = 6f;
            MinZoomFactor = 0.15f;
            ZoomStep = 0.25f;
            PageMargin = new Padding(4);
        }

        public event SignatureVerifiedEventHandler SignatureVerified;

        public event AddSignatureEventHandler SignatureAdded;

        [DefaultValue(6f)]
        public float MaxZoomFactor { get; set; }

        [DefaultValue(0.15f)]
        public float MinZoomFactor { get; set; }

        [DefaultValue(0.25f)]
        public float ZoomStep { get; set; }

        public Padding PageMargin { get; set; }

        /// <summary>
        /// A turn of the whole view on top of each page's own rotation.
        /// </summary>
        public ImageRotation Rotation { get; set; }

        public float Zoom
        {
            get { return zoom; }
            set
            {
                // Clamped to the configured range, so with the defaults 10 becomes 6 and 0.1
                // becomes 0.15; the scroll area and the repaint are updated at once.
                zoom = Math.Max(MinZoomFactor, Math.Min(MaxZoomFactor, value));
                UpdateLayout();
            }
        }

        /// <summary>
        /// Reads the pages of the file; with verify, checks every signature and then raises
        /// SignatureVerified with the result.
        /// </summary>
        public void OpenFile(string path, bool verify)
        {
            // The old page list is dropped first, so a file that fails to open leaves no pages
            // behind.
            pages.Clear();
            List<string> signatureNames;
            iTextSharp.text.pdf.PdfReader reader = new iTextSharp.text.pdf.PdfReader(path);
            try
            {
                for (int i = 1; i <= reader.NumberOfPages; i++)
                {
                    iTextSharp.text.Rectangle size = reader.GetPageSize(i);
                    // Normalizes the page rotation to 0–3 quarter turns, including negative or
                    // large values: -90 gives ((-1 % 4) + 4) % 4 = 3, and 450 gives 1.
                    pages.Add(new PageInfo { Width = size.Width, Height = size.Height, Rotation = ((reader.GetPageRotation(i) / 90) % 4 + 4) % 4 });
                }
                signatureNames = reader.AcroFields.GetSignatureNames();
            }
            finally
            {
                // Closed in finally so the file is released even when reading a page fails.
                reader.Close();
            }
            // fileName is set only after a successful read, because VerifySignatures opens its
            // verifiers on it.
            fileName = path;
            UpdateLayout();
            if (verify)
            {
                VerifySignatures(signatureNames);
            }
        }

        public void GotoLastPage()
        {
            if (pages.Count > 0)
            {
                // GetPageBounds includes the current scroll offset, which AutoScrollPosition
                // reports as negative. Subtracting it gives the page's distance from the top of
                // the content, the positive value the setter expects.
                AutoScrollPosition = new Point(0, GetPageBounds(pages.Count - 1).Top - AutoScrollPosition.Y);
            }
        }

        private void VerifySignatures(List<string> signatureNames)
        {
            if (signatureNames.Count == 0)
            {
                // Without signatures, the event is raised synchronously, before OpenFile returns.
                OnSignatureVerified(VerifyStatus.NoSignature);
                return;
            }
            // Settings are read once and applied to every verifier of this run; the proxy is set
            // only when UseProxy is on.
            AppSettings settings = new AppSettings();
            verifyStatus = VerifyStatus.ValidSignature;
            pendingVerifiers.Clear();
            foreach (string name in signatureNames)
            {
                SignatureVerifier verifier = new SignatureVerifier(fileName, name);
                verifier.CheckRevocation = settings.CheckRevocation;
                verifier.ExtraPaths = settings.ExtraCrlPaths;
                if (settings.UseProxy)
                {
                    verifier.Proxy = settings.Proxy;
                }
                verifier.Completed += Verifier_Completed;
                pendingVerifiers.Enqueue(verifier);
            }
            // Only the first verifier is started here; the rest follow from Verifier_Completed,
            // and the summary is raised after the last one.
            pendingVerifiers.Dequeue().Start();
        }

        private void Verifier_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            Options status = ((SignatureVerifier)sender).Status;
            // Error outranks everything and is never replaced, while tampering only downgrades a
            // status that is not already Error. For example, Tampered then Aborted ends as Error,
            // and so does Aborted then Tampered.
            if (e.Error != null || (status & Options.Aborted) != 0)
            {
                verifyStatus = VerifyStatus.Error;
            }
            else if ((status & Options.Tampered) != 0 && verifyStatus != VerifyStatus.Error)
            {
                verifyStatus = VerifyStatus.CorruptedSignature;
            }
            // Starts the next queued verifier; when the queue is empty, this was the last one and
            // the summary is reported.
            if (pendingVerifiers.Count > 0)
            {
                pendingVerifiers.Dequeue().Start();
            }
            else
            {
                OnSignatureVerified(verifyStatus);
            }
        }

        private void OnSignatureVerified(VerifyStatus status)
        {
            SignatureVerifiedEventHandler handler = SignatureVerified;
            if (handler != null)
            {
                handler(this, new SignatureVerifiedEventArgs(status));
            }
        }

        private int GetTurns(int index)
        {
            // Adds the view's turn to the page's own: a page at 3 with the view at Rotate180 gives
            // (3 + 2) % 4 = 1.
            return (pages[index].Rotation + (int)Rotation) % 4;
        }

        /// <summary>
        /// The page's frame in client coordinates, as displayed (rotated and zoomed).
        /// </summary>
        private Rectangle GetPageBounds(int index)
        {
            // Pages are stacked top to bottom, each preceded by the top margin and followed by the
            // bottom margin, all at the left margin and shifted by the scroll position. With
            // 4-pixel margins and a first page 1056 pixels high, page 1 starts 4 + 1056 + 4 + 4 =
            // 1068 pixels below the content top.
            int top = AutoScrollPosition.Y;
            int left = AutoScrollPosition.X + PageMargin.Left;
            for (int i = 0; i <= index; i++)
            {
                Size size = GetDisplaySize(i);
                top += PageMargin.Top;
                if (i == index)
                {
                    return new Rectangle(left, top, size.Width, size.Height);
                }
                top += size.Height + PageMargin.Bottom;
            }
            // Reached only when index is negative.
            return Rectangle.Empty;
        }

        private Size GetDisplaySize(int index)
        {
            PageInfo page = pages[index];
            float scale = zoom * PixelsPerPoint;
            // Odd turn counts lay the page on its side, so width and height swap: 612×792 points
            // at zoom 1 give 816×1056 pixels, or 1056×816 when turned. The int cast drops
            // fractions.
            bool turned = GetTurns(index) % 2 == 1;
            return new Size((int)((turned ? page.Height : page.Width) * scale), (int)((turned ? page.Width : page.Height) * scale));
        }

        private void UpdateLayout()
        {
            // The content is as wide as the widest page and as tall as all pages stacked, margins
            // included, and this sets the scroll range.
            int width = 0;
            int height = 0;
            for (int i = 0; i < pages.Count; i++)
            {
                Size size = GetDisplaySize(i);
                width = Math.Max(width, size.Width + PageMargin.Horizontal);
                height += size.Height + PageMargin.Vertical;
            }
            AutoScrollMinSize = new Size(width, height);
            Invalidate();
        }

        /// <summary>
        /// Maps a point on the displayed page (pixels from its top-left corner) to the page's PDF
        /// coordinates.
        /// </summary>
        internal PointF ToPdfPoint(int index, Point displayed)
        {
            PageInfo page = pages[index];
            float scale = zoom * PixelsPerPoint;
            // Removes the zoom first, giving points measured from the displayed top-left corner.
            float ux = displayed.X / scale;
            float uy = displayed.Y / scale;
            switch (GetTurns(index))
            {
                case 1:
                    return new PointF(uy, ux);
                case 2:
                    return new PointF(page.Width - ux, uy);
                case 3:
                    return new PointF(page.Width - uy, page.Height - ux);
                // With no turns, only y flips, because PDF coordinates count from the bottom. At
                // zoom 1 on a page 792 points high, displayed (40, 40) gives ux = uy = 30 and maps
                // to (30, 762).
                default:
                    return new PointF(ux, page.Height - uy);
            }
        }

        /// <summary>
        /// The signature rectangle for a rectangle dragged on a page.
        /// </summary>
        internal AddSignatureEventArgs ToSignature(int index, Rectangle dragged)
        {
            PointF a = ToPdfPoint(index, dragged.Location);
            PointF b = ToPdfPoint(index, new Point(dragged.Right, dragged.Bottom));
            // After rotation, the two mapped corners can come out in any order, so the lower-left
            // corner and the size are rebuilt from their minimum and maximum.
            float llx = Math.Min(a.X, b.X);
            float lly = Math.Min(a.Y, b.Y);
            // Page numbers in the event are 1-based; the coordinates and size are rounded to whole
            // points.
            return new AddSignatureEventArgs(index + 1, (int)Math.Round(llx), (int)Math.Round(lly),
                (int)Math.Round(Math.Max(a.X, b.X) - llx), (int)Math.Round(Math.Max(a.Y, b.Y) - lly), GetTurns(index));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            for (int i = 0; i < pages.Count; i++)
            {
                Rectangle bounds = GetPageBounds(i);
                // Pages outside the area being repainted are skipped.
                if (!bounds.IntersectsWith(e.ClipRectangle))
                {
                    continue;
                }
                e.Graphics.FillRectangle(Brushes.White, bounds);
                e.Graphics.DrawRectangle(Pens.Gray, bounds);
                e.Graphics.DrawString((i + 1).ToString(), Font, Brushes.Gray, bounds.Left + 4, bounds.Top + 4);
            }
            if (dragPage >= 0)
            {
                Rectangle bounds = GetPageBounds(dragPage);
                Rectangle rect = dragRect;
                // The drag rectangle is kept relative to its page, so it is moved to the page's
                // current position and follows scrolling.
                rect.Offset(bounds.Location);
                using (Pen pen = new Pen(Color.Blue) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                {
                    e.Graphics.DrawRectangle(pen, rect);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            // Only the left button starts a drag, on the first page whose frame contains the
            // point; a press between pages starts none.
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            for (int i = 0; i < pages.Count; i++)
            {
                Rectangle bounds = GetPageBounds(i);
                if (bounds.Contains(e.Location))
                {
                    dragPage = i;
                    dragStart = new Point(e.X - bounds.Left, e.Y - bounds.Top);
                    dragRect = new Rectangle(dragStart, Size.Empty);
                    return;
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragPage < 0)
            {
                return;
            }
            Rectangle bounds = GetPageBounds(dragPage);
            // The current point is clamped to the page frame so the rectangle never leaves the
            // page; FromLTRB with min and max keeps it normalized whichever way the mouse moves.
            int x = Math.Max(0, Math.Min(bounds.Width, e.X - bounds.Left));
            int y = Math.Max(0, Math.Min(bounds.Height, e.Y - bounds.Top));
            dragRect = Rectangle.FromLTRB(Math.Min(x, dragStart.X), Math.Min(y, dragStart.Y), Math.Max(x, dragStart.X), Math.Max(y, dragStart.Y));
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (dragPage < 0)
            {
                return;
            }
            int index = dragPage;
            Rectangle dragged = dragRect;
            // The drag state is cleared before the event is raised, and the repaint removes the
            // dashed frame.
            dragPage = -1;
            Invalidate();
            // Rectangles under 4 pixels on either side are treated as a click and raise nothing.
            if (dragged.Width < 4 || dragged.Height < 4)
            {
                return;
            }
            AddSignatureEventHandler handler = SignatureAdded;
            if (handler != null)
            {
                handler(this, ToSignature(index, dragged));
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Ctrl with the wheel zooms instead of scrolling, and the base handler is skipped so
            // the view does not also scroll; one notch up from zoom 1 gives 1.25 with the default
            // step.
            if ((ModifierKeys & Keys.Control) == Keys.Control)
            {
                Zoom = zoom + (e.Delta > 0 ? ZoomStep : -ZoomStep);
                return;
            }
            base.OnMouseWheel(e);
        }
    }
}
