// Stand-in for iTextSharp 5 (iTextSharp.text.pdf): reading, stamping and signing PDFs as
// PdfSigner2 and SignatureVerifier call them, handed on to iTextSharp.LGPLv2.Core.
extern alias lgpl;

using System.Collections.Generic;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf.security;
using L = lgpl::iTextSharp.text;
using LP = lgpl::iTextSharp.text.pdf;

namespace iTextSharp.text.pdf
{
    public class PdfReader
    {
        internal readonly LP.PdfReader Inner;

        public PdfReader(string filename)
        {
            Inner = new LP.PdfReader(filename);
        }

        public AcroFields AcroFields
        {
            get { return new AcroFields(Inner.AcroFields); }
        }

        public int NumberOfPages
        {
            get { return Inner.NumberOfPages; }
        }

        public Rectangle GetPageSize(int index)
        {
            return new Rectangle(Inner.GetPageSize(index));
        }

        public Rectangle GetPageSizeWithRotation(int index)
        {
            return new Rectangle(Inner.GetPageSizeWithRotation(index));
        }

        public int GetPageRotation(int index)
        {
            return Inner.GetPageRotation(index);
        }

        public bool IsEncrypted()
        {
            return Inner.IsEncrypted();
        }

        public void Close()
        {
            Inner.Close();
        }
    }

    public class AcroFields
    {
        private readonly LP.AcroFields inner;

        internal AcroFields(LP.AcroFields inner)
        {
            this.inner = inner;
        }

        public class FieldPosition
        {
            public int page;
            public Rectangle position;
        }

        public List<string> GetSignatureNames()
        {
            return new List<string>(inner.GetSignatureNames());
        }

        /// <summary>
        /// One entry per widget of the field; the underlying list holds five numbers per widget
        /// (page, llx, lly, urx, ury).
        /// </summary>
        public IList<FieldPosition> GetFieldPositions(string name)
        {
            // A field that does not exist gives an empty list here, where iTextSharp 5 returns
            // null, so a caller's null check after this call never fires.
            List<FieldPosition> positions = new List<FieldPosition>();
            float[] values = inner.GetFieldPositions(name);
            for (int i = 0; values != null && i + 4 < values.Length; i += 5)
            {
                FieldPosition position = new FieldPosition();
                position.page = (int)values[i];
                position.position = new Rectangle(values[i + 1], values[i + 2], values[i + 3], values[i + 4]);
                positions.Add(position);
            }
            return positions;
        }

        public bool SignatureCoversWholeDocument(string name)
        {
            return inner.SignatureCoversWholeDocument(name);
        }

        public PdfPKCS7 VerifySignature(string name)
        {
            LP.PdfDictionary dictionary = inner.GetSignatureDictionary(name);
            if (dictionary == null)
            {
                return null;
            }
            LP.PdfName subFilter = dictionary.GetAsName(LP.PdfName.Subfilter);
            bool isTsp = subFilter != null && subFilter.Equals(new LP.PdfName("ETSI.RFC3161"));
            return new PdfPKCS7(inner.VerifySignature(name), isTsp);
        }
    }

    /// <summary>
    /// Unlike iTextSharp 5, this stamper has no Close, so the document is finished only when
    /// MakeSignature.SignDetached closes the signature appearance.
    /// </summary>
    public class PdfStamper
    {
        private readonly LP.PdfStamper inner;

        private PdfStamper(LP.PdfStamper inner)
        {
            this.inner = inner;
            SignatureAppearance = new PdfSignatureAppearance(inner.SignatureAppearance);
        }

        /// <summary>
        /// With append set, the signature is written as an incremental update, so earlier
        /// signatures keep covering their revisions.
        /// </summary>
        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            return new PdfStamper(LP.PdfStamper.CreateSignature(reader.Inner, os, pdfVersion, tempFile, append));
        }

        public PdfSignatureAppearance SignatureAppearance { get; private set; }
    }

    public class PdfSignatureAppearance
    {
        public const int CERTIFIED_FORM_FILLING = LP.PdfSignatureAppearance.CERTIFIED_FORM_FILLING;
        public const int CERTIFIED_FORM_FILLING_AND_ANNOTATIONS = LP.PdfSignatureAppearance.CERTIFIED_FORM_FILLING_AND_ANNOTATIONS;

        public enum RenderingMode
        {
            DESCRIPTION,
            NAME_AND_DESCRIPTION,
            GRAPHIC_AND_DESCRIPTION,
            GRAPHIC
        }

        internal readonly LP.PdfSignatureAppearance Inner;

        private RenderingMode renderingMode = RenderingMode.DESCRIPTION;

        private Image signatureGraphic;

        private Font layer2Font;

        private bool layer2Drawn;

        internal PdfSignatureAppearance(LP.PdfSignatureAppearance inner)
        {
            Inner = inner;
        }

        public RenderingMode SignatureRenderingMode
        {
            get { return renderingMode; }
            set { renderingMode = value; }
        }

        public Image SignatureGraphic
        {
            get { return signatureGraphic; }
            set
            {
                signatureGraphic = value;
                Inner.SignatureGraphic = value == null ? null : value.Inner;
            }
        }

        public Font Layer2Font
        {
            get { return layer2Font; }
            set
            {
                layer2Font = value;
                Inner.Layer2Font = value == null ? null : value.Inner;
            }
        }

        public string Layer2Text
        {
            get { return Inner.Layer2Text; }
            set { Inner.Layer2Text = value; }
        }

        public string Reason
        {
            get { return Inner.Reason; }
            set { Inner.Reason = value; }
        }

        public string Location
        {
            get { return Inner.Location; }
            set { Inner.Location = value; }
        }

        public string Contact
        {
            get { return Inner.Contact; }
            set { Inner.Contact = value; }
        }

        public System.DateTime SignDate
        {
            get { return Inner.SignDate; }
            set { Inner.SignDate = value; }
        }

        public bool Acro6Layers
        {
            get { return Inner.Acro6Layers; }
            set { Inner.Acro6Layers = value; }
        }

        public int CertificationLevel
        {
            get { return Inner.CertificationLevel; }
            set { Inner.CertificationLevel = value; }
        }

        public string GetNewSigName()
        {
            return Inner.GetNewSigName();
        }

        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
        {
            Inner.SetVisibleSignature(pageRect.Inner, page, fieldName);
        }

        /// <summary>
        /// Asking for layer 2 means the caller draws it; otherwise the appearance draws
        /// Layer2Text and SignatureGraphic by the rendering mode when the signature is closed.
        /// </summary>
        public PdfTemplate GetLayer(int layer)
        {
            if (layer == 2)
            {
                layer2Drawn = true;
            }
            return new PdfTemplate(Inner.GetLayer(layer));
        }

        internal void PrepareLayers()
        {
            if (layer2Drawn)
            {
                return;
            }
            switch (renderingMode)
            {
                case RenderingMode.GRAPHIC:
                    // The picture fills the box, scaled to fit, with no text beside it.
                    Inner.Image = signatureGraphic == null ? null : signatureGraphic.Inner;
                    Inner.ImageScale = -1;
                    Inner.Layer2Text = "";
                    Inner.Render = LP.PdfSignatureAppearance.SignatureRender.Description;
                    break;
                case RenderingMode.GRAPHIC_AND_DESCRIPTION:
                    Inner.Render = LP.PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                    break;
                case RenderingMode.NAME_AND_DESCRIPTION:
                    Inner.Render = LP.PdfSignatureAppearance.SignatureRender.NameAndDescription;
                    break;
                default:
                    Inner.Render = LP.PdfSignatureAppearance.SignatureRender.Description;
                    break;
            }
        }
    }

    public class PdfTemplate
    {
        internal readonly LP.PdfTemplate Inner;

        internal PdfTemplate(LP.PdfTemplate inner)
        {
            Inner = inner;
        }

        public void Transform(iTextSharp.awt.geom.AffineTransform af)
        {
            float[] m = af.Matrix;
            Inner.ConcatCtm(m[0], m[1], m[2], m[3], m[4], m[5]);
        }
    }

    public class ColumnText
    {
        private readonly LP.ColumnText inner;

        public ColumnText(PdfTemplate canvas)
        {
            inner = new LP.ColumnText(canvas.Inner);
        }

        public int RunDirection
        {
            get { return inner.RunDirection; }
            set { inner.RunDirection = value; }
        }

        /// <summary>
        /// The largest font size up to maxFontSize at which the text fits the rectangle.
        /// </summary>
        public static float FitText(Font font, string text, Rectangle rect, float maxFontSize, int runDirection)
        {
            return LP.PdfSignatureAppearance.FitText(font.Inner, text, rect.Inner, maxFontSize, runDirection);
        }

        public void SetSimpleColumn(float llx, float lly, float urx, float ury, float leading, int alignment)
        {
            inner.SetSimpleColumn(llx, lly, urx, ury, leading, alignment);
        }

        public void SetSimpleColumn(Phrase phrase, float llx, float lly, float urx, float ury, float leading, int alignment)
        {
            inner.SetSimpleColumn(phrase.Inner, llx, lly, urx, ury, leading, alignment);
        }

        public void AddElement(Paragraph element)
        {
            inner.AddElement(element.Inner);
        }

        public int Go()
        {
            return inner.Go();
        }
    }

    public class BaseFont
    {
        public const string IDENTITY_H = LP.BaseFont.IDENTITY_H;
        public const bool EMBEDDED = LP.BaseFont.EMBEDDED;

        internal readonly LP.BaseFont Inner;

        private BaseFont(LP.BaseFont inner)
        {
            Inner = inner;
        }

        public static BaseFont CreateFont(string name, string encoding, bool embedded, bool cached, byte[] ttfAfm, byte[] pfb)
        {
            return new BaseFont(LP.BaseFont.CreateFont(name, encoding, embedded, cached, ttfAfm, pfb));
        }

        public bool Subset
        {
            get { return Inner.Subset; }
            set { Inner.Subset = value; }
        }
    }

    public static class PdfWriter
    {
        public const int RUN_DIRECTION_DEFAULT = LP.PdfWriter.RUN_DIRECTION_DEFAULT;
        public const int RUN_DIRECTION_NO_BIDI = LP.PdfWriter.RUN_DIRECTION_NO_BIDI;
    }
}
