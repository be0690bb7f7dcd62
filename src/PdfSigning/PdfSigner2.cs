using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using iTextSharp;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.X509;

namespace PdfSigning
{
    /// <summary>
    /// Chức năng chính thư viện ký PDF
    /// </summary>
    class PdfSigner2
    {
        #region Properties

        /// <summary>
        /// Tên tập tin cần ký
        /// </summary>
        private string m_FileInPath;
        public string SourcePath
        {
            get { return m_FileInPath; }
            set { m_FileInPath = value; }
        }

        /// <summary>
        /// Tên tập tin ký xong
        /// </summary>
        private string m_FileOutPath;
        public string DestinationPath
        {
            get { return m_FileOutPath; }
            set { m_FileOutPath = value; }
        }

        /// <summary>
        /// Chứng thư số
        /// </summary>
        private X509Certificate2 m_oX509Certificate;
        public X509Certificate2 Certificate
        {
            get { return m_oX509Certificate; }
            set { m_oX509Certificate = value; }
        }

        /// <summary>
        /// Lý do ký
        /// </summary>
        private string m_strReason;
        public string Reason
        {
            get { return m_strReason;  }
            set { m_strReason = value; }
        }

        /// <summary>
        /// Vị trí ký
        /// </summary>
        private string m_strLocation;
        public string Location
        {
            get { return m_strLocation; }
            set { m_strLocation = value; }
        }

        /// <summary>
        /// Thông tin liên lạc (cần khi bật xác thực TSA)
        /// </summary>
        private string m_strContact;
        public string Contact
        {
            get { return m_strContact; }
            set { m_strContact = value; }
        }

        /// <summary>
        /// Địa chỉ Time Stamping Authority (TSA)
        /// </summary>
        private string m_strTsaAddress;
        public string TimestampUrl
        {
            get { return m_strTsaAddress; }
            set { m_strTsaAddress = value; }
        }

        /// <summary>
        /// Proxy kết nối TSA
        /// </summary>
        private WebProxy m_oTsaProxy;
        public WebProxy Proxy
        {
            get { return m_oTsaProxy; }
            set { m_oTsaProxy = value; }
        }

        /// <summary>
        /// Hình ảnh cho dạng ký Image/Image+Description
        /// </summary>
        private System.Drawing.Image m_image;
        public System.Drawing.Image SignatureImage
        {
            get { return m_image; }
            set { m_image = value; }
        }

        // Hình ảnh được vẽ scale đến kích thước vùng vẽ.    
        private const float LEFT = 0F;
        private const float RIGHT = 0F;
        // Kiểu ký
        private PdfSignatureAppearance.RenderingMode m_enRenderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;

        public PdfSignatureAppearance.RenderingMode SignatureRenderingMode
        {
            get { return m_enRenderingMode; }
            set { m_enRenderingMode = value; }
        }

        // Chuỗi mô tả thông tin chứng thư số, lý do ky, ngay ky ... 
        // chỉ được dùng cho loại ký Description và Image+Description      
        private bool m_bShowSignerName = true;
        public bool ShowSignerName
        {
            get { return m_bShowSignerName; }
            set { m_bShowSignerName = value; }
        }
        private bool m_bShowSubjectDetails = true;
        public bool ShowSubjectDetails
        {
            get { return m_bShowSubjectDetails; }
            set { m_bShowSubjectDetails = value; }
        }

        private bool m_bShowIdentifier = true;
        public bool ShowIdentifier
        {
            get { return m_bShowIdentifier; }
            set { m_bShowIdentifier = value; }
        }

        private bool m_bShowSigningDate = true;
        public bool ShowSigningDate
        {
            get { return m_bShowSigningDate; }
            set { m_bShowSigningDate = value; }
        }
        #endregion

        /// <summary>
        /// Used to serialize Sign calls made on the same instance.
        /// </summary>
        private object lockObj = new object();

        /// <summary>
        /// Khởi tạo
        /// </summary>
        /// <param name="pdfFilenameIn">Tên file đầu vào</param>
        /// <param name="pdfFilenameOut">Tên file đầu ra</param>
        /// <param name="certificate">Chứng thư số</param>
        public PdfSigner2(string pdfFilenameIn, string pdfFilenameOut, X509Certificate2 certificate)
        {
            m_FileInPath = pdfFilenameIn;
            m_FileOutPath = pdfFilenameOut;
            m_oX509Certificate = certificate;

            m_strTsaAddress = null;
            m_oTsaProxy = null;
        }

        /// <summary>
        /// Tạo chuỗi mô tả chứng thư số ký
        /// </summary>
        /// <returns>Mô tả chứng thư số ký</returns>
        private string GetPersonalCertSigningDesc()
        {
            StringBuilder desc = new StringBuilder();
            CertificateInfo certInfo = new CertificateInfo(m_oX509Certificate);
            string subName = certInfo.DisplayName;
            string email = certInfo.EmailAddress;
            // When OrganizationalUnit is empty only Organization is shown. If both are empty, the
            // line has a label but no value.
            string organization = string.IsNullOrEmpty(certInfo.OrganizationalUnit) ? certInfo.Organization : certInfo.OrganizationalUnit + " - " + certInfo.Organization;
            if (m_bShowSignerName) // Thêm Đã ký nếu ký số dạng hình và có hiển thị thông tin mô tả
            {
                desc.Append("Đã ký bởi " + subName);
                if (m_bShowSubjectDetails) // Thêm dòng email nếu được cấu hình
                {
                    if (!string.IsNullOrEmpty(email))
                    {
                        desc.Append(Environment.NewLine);
                        desc.Append("Được ký bởi: ");
                        desc.Append(email);
                    }
                }
                if (m_bShowIdentifier) // Thêm dòng mô tả đơn vị nếu cấu hình hiển thị 
                {
                    desc.Append(Environment.NewLine);
                    desc.Append("Nhà cung cấp: ");
                    desc.Append(organization);
                }
                if (m_bShowSigningDate)  // Thêm dòng ngày ký nếu cấu hình hiển thị           
                {
                    desc.Append(Environment.NewLine);
                    desc.Append("Ký ngày: ");
                    // The date shown is the local time when the text is built, so it may differ by
                    // a moment from the SignDate set on the appearance.
                    desc.Append(DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
                }
            }
            else // Ngược lại, không thêm Đã ký ở dòng đầu tiên
            {
                desc.Append(subName);
                if (m_bShowSubjectDetails) // Thêm dòng email nếu được cấu hình
                {
                    if (!string.IsNullOrEmpty(email))
                    {
                        desc.Append(Environment.NewLine);
                        desc.Append(email);
                    }
                }
                if (m_bShowIdentifier) // Thêm dòng mô tả đơn vị nếu cấu hình hiển thị
                {
                    desc.Append(Environment.NewLine);
                    desc.Append(organization);
                }
                if (m_bShowSigningDate)
                {
                    desc.Append(Environment.NewLine);
                    desc.Append(DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
                }
            }
            return desc.ToString();
        }

        /// <summary>
        /// Xử lý ký hiện thị hồ sơ dạng hình ảnh
        /// </summary>
        /// <param name="signingAppearance">Đối tượng ký</param>
        /// <param name="imgRect"></param>
        private void DrawVisibleSigningImg(PdfSignatureAppearance signingAppearance, Rectangle imgRect)
        {
            Rectangle imageRect = null;
            Rectangle descriptionRect = null;
            // Chiều cao khung của biểu mẫu ký là dạng nữa trên nữa dưới                    
            if (signingAppearance.SignatureRenderingMode == PdfSignatureAppearance.RenderingMode.NAME_AND_DESCRIPTION || (signingAppearance.SignatureRenderingMode == PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION && signingAppearance.SignatureGraphic != null))
            {
                // Hình ảnh hồ sơ
                imageRect = new Rectangle(LEFT, 0, imgRect.Width / 2 - RIGHT, imgRect.Height - 0);
                // Mô tả hồ sơ
                descriptionRect = new Rectangle(imgRect.Width / 2 + RIGHT, 0, imgRect.Width - 0, imgRect.Height - 0);
                // When the box is taller than wide, the halves are stacked instead, with the image
                // in the top half and the text in the bottom half.
                if (imgRect.Height > imgRect.Width)
                {
                    imageRect = new Rectangle(0, imgRect.Height / 2, imgRect.Width - 0, imgRect.Height);
                    descriptionRect = new Rectangle(0, LEFT, imgRect.Width - 0, imgRect.Height / 2 - RIGHT);
                }
            }
            else if (signingAppearance.SignatureRenderingMode == PdfSignatureAppearance.RenderingMode.GRAPHIC)
            {
                // GRAPHIC mode has no text area, so descriptionRect stays null and the description
                // step below is skipped.
                imageRect = new Rectangle(LEFT, 0, imgRect.Width - 0, imgRect.Height - 0);
            }
            else
                descriptionRect = new Rectangle(0f, 0f, imgRect.Width - 0f, imgRect.Height * 1f - 0f);

            // get layer 2
            PdfTemplate layer2 = signingAppearance.GetLayer(2);
            // Nếu mẫu ký xuất hiện chữ ký số
            float fontSize;
            if (signingAppearance.SignatureRenderingMode == PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION)
            {
                //Create a new ColumnText to display the image
                ColumnText columnText = new ColumnText(layer2);
                columnText.RunDirection = PdfWriter.RUN_DIRECTION_NO_BIDI;
                // Đặt vùng để iTextSharp vẽ hình
                columnText.SetSimpleColumn(imageRect.Left, imageRect.Bottom, imageRect.Right, imageRect.Top, LEFT, Element.ALIGN_RIGHT);

                // Set desired of signature picture
                Image image = signingAppearance.SignatureGraphic;
                // ScaleToFit keeps the aspect ratio. A 300x100 image in a 69x53 half becomes
                // 69x23.
                image.ScaleToFit(imageRect.Width, imageRect.Height); // Kich thuoc hinh anh ger 
                Paragraph paragraph = new Paragraph();
                float offsetX = 0f;
                // The chunk's y offset is relative to the text baseline, so the image is shifted
                // down by its own height, plus 15, minus half the free vertical space. For a
                // 23-high image in a 53-high area: -23 + 15 - 15 = -23.
                float offsetY = -image.ScaledHeight + 15f;
                offsetX += (imageRect.Width - image.ScaledWidth - 2f) / 2f;
                offsetY -= (imageRect.Height - image.ScaledHeight) / 2f;
                // The horizontal centering term is in offsetX. For a 60-wide image in a 69-wide area
                // this gives 3.5.
                paragraph.Add(new Chunk(image, offsetX, offsetY, false));
                columnText.AddElement(paragraph);
                columnText.Go();
            }
            else if (signingAppearance.SignatureRenderingMode == PdfSignatureAppearance.RenderingMode.GRAPHIC)
            {
                // Create new a new Column Text for display image
                ColumnText columnText = new ColumnText(layer2);
                columnText.RunDirection = PdfWriter.RUN_DIRECTION_NO_BIDI;
                //Define User Space for new ColumnText
                columnText.SetSimpleColumn(imageRect.Left, imageRect.Bottom, imageRect.Right, imageRect.Top, LEFT, Element.ALIGN_RIGHT);
                //Set desired of signature picture
                Image image = signingAppearance.SignatureGraphic;
                image.ScaleToFit(imageRect.Width, imageRect.Height); // Kich thuoc hinh anh ger 
                // The paragraph leading equals the area height, and the image is offset by half
                // the free space on each axis, which roughly centers it in the column.
                Paragraph paragraph = new Paragraph(imageRect.Height);
                // check size signature picture in column, more more center.
                float offsetX = (imageRect.Width - image.ScaledWidth - 2f) / 2f;
                float offsetY = (imageRect.Height - image.ScaledHeight) / 2f;
                paragraph.Add(new Chunk(image, offsetX, offsetY, false));
                columnText.AddElement(paragraph);
                columnText.Go();
            }

            // Get size font
            fontSize = signingAppearance.Layer2Font.CalculatedSize;
            // Nếu mẫu ký xuất hiện mô tả chữ ký
            if (signingAppearance.SignatureRenderingMode != PdfSignatureAppearance.RenderingMode.GRAPHIC)
            {
                //Create a new ColumnText to display the description of signing
                iTextSharp.text.Rectangle rect = new iTextSharp.text.Rectangle(descriptionRect.Width, descriptionRect.Height);
                // calculator size font to fit total text
                fontSize = ColumnText.FitText(signingAppearance.Layer2Font, signingAppearance.Layer2Text, rect, 70, PdfWriter.RUN_DIRECTION_NO_BIDI);
                ColumnText columnText = new ColumnText(layer2);
                columnText.RunDirection = PdfWriter.RUN_DIRECTION_NO_BIDI;
                // Define User Space for new ColumnText
                columnText.SetSimpleColumn(new Phrase(signingAppearance.Layer2Text, signingAppearance.Layer2Font), descriptionRect.Left, descriptionRect.Bottom, descriptionRect.Right, descriptionRect.Top, fontSize, Element.ALIGN_JUSTIFIED);
                columnText.Go();
            }

        }

        /// <summary>
        /// /// Xử lý ký hiện thị hồ sơ dạng hình ảnh
        /// </summary>
        /// <param name="signingAppearance">Đối tượng ký</param>
        /// <param name="imgRect"></param>
        /// <param name="rotationClockwise">Góc quay</param>
        private void DrawVisibleSigningImg(PdfSignatureAppearance signingAppearance, Rectangle imgRect, int rotationClockwise)
        {
            Rectangle imageRect = null;
            Rectangle descriptionRect = null;
            // Biến đổi hệ quy chiếu để vẽ.
            float imgHeight = imgRect.Height;
            float imgWidth = imgRect.Width;
            iTextSharp.awt.geom.AffineTransform transform = new iTextSharp.awt.geom.AffineTransform();
            // Quay ngược chiều kim đồng hồ
            if (rotationClockwise == 1)
            {
                // Đổi chiều dài và rộng
                imgHeight = imgRect.Width;
                imgWidth = imgRect.Height;
                // This matrix maps (x, y) to (W - y, x), a 90-degree turn followed by a shift of
                // the box width so the content stays inside the box.
                transform = new iTextSharp.awt.geom.AffineTransform(0, 1, -1, 0, imgRect.Width, 0);
            }
            else if (rotationClockwise == 2) // Quay 180 độ
            {
                // This matrix maps (x, y) to (W - x, H - y), a 180-degree turn within the box.
                transform = new iTextSharp.awt.geom.AffineTransform(-1, 0, 0, -1, imgRect.Width, imgRect.Height);
            }
            else if (rotationClockwise == 3) //Quay xuôi chiều kim
            {
                // Đổi chiều dài và rộng
                imgHeight = imgRect.Width;
                imgWidth = imgRect.Height;
                // This matrix maps (x, y) to (y, H - x), a quarter turn the other way, shifted up
                // by the box height.
                transform = new iTextSharp.awt.geom.AffineTransform(0, -1, 1, 0, 0, imgRect.Height);
            }

            // Chiều cao khung của biểu mẫu ký là dạng nữa trên nữa dưới                    
            if (signingAppearance.SignatureRenderingMode == PdfSignatureAppearance.RenderingMode.NAME_AND_DESCRIPTION || (signingAppearance.SignatureRenderingMode == PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION && signingAppearance.SignatureGraphic != null))
            {
                // Hình ảnh hồ sơ
                imageRect = new Rectangle(LEFT, 0, imgWidth / 2 - RIGHT, imgHeight - 0);
                // Mô tả hồ sơ
                descriptionRect = new Rectangle(imgWidth / 2 + RIGHT, 0, imgWidth - 0, imgHeight - 0);
                if (imgHeight > imgWidth)
                {
                    imageRect = new Rectangle(0, imgHeight / 2, imgWidth - 0, imgHeight);
                    descriptionRect = new Rectangle(0, LEFT, imgWidth - 0, imgHeight / 2 - RIGHT);
                }
            }
            else if (signingAppearance.SignatureRenderingMode == PdfSignatureAppearance.RenderingMode.GRAPHIC)
            {
                imageRect = new Rectangle(LEFT, 0, imgWidth - 0, imgHeight - 0);
            }
            else
                descriptionRect = new Rectangle(0f, 0f, imgWidth - 0f, imgHeight * 1f - 0f);

            // get layer 2
            PdfTemplate layer2 = signingAppearance.GetLayer(2);
            if (rotationClockwise != 0)
            {
                // The transform must be applied to the template before any ColumnText draws into
                // it. Content written before this point would not be rotated.
                layer2.Transform(transform);
            }

            // Nếu mẫu ký xuất hiện chữ ký số
            float fontSize;
            if (signingAppearance.SignatureRenderingMode == PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION)
            {
                //Create a new ColumnText to display the image
                ColumnText columnText = new ColumnText(layer2);
                columnText.RunDirection = PdfWriter.RUN_DIRECTION_NO_BIDI;
                // Đặt vùng để iTextSharp vẽ hình
                columnText.SetSimpleColumn(imageRect.Left, imageRect.Bottom, imageRect.Right, imageRect.Top, LEFT, Element.ALIGN_MIDDLE);
                // Set desired of signature picture
                Image image = signingAppearance.SignatureGraphic;
                image.ScaleToFit(imageRect.Width, imageRect.Height); // Kich thuoc hinh anh ger 
                Paragraph paragraph = new Paragraph();
                float offsetX = 0f;
                float offsetY = -image.ScaledHeight + 15f;
                offsetX += (imageRect.Width - image.ScaledWidth) / 2f;
                offsetY -= (imageRect.Height - image.ScaledHeight) / 2f;
                // Here the centering term omits the 2-point margin used in the unrotated method.
                // For a 60-wide image in a 69-wide area the offset is 4.5.
                paragraph.Add(new Chunk(image, offsetX, offsetY, false));
                columnText.AddElement(paragraph);
                columnText.Go();
            }
            else if (signingAppearance.SignatureRenderingMode == PdfSignatureAppearance.RenderingMode.GRAPHIC)
            {
                // Create new a new Column Text for display image
                ColumnText columnText = new ColumnText(layer2);
                columnText.RunDirection = PdfWriter.RUN_DIRECTION_NO_BIDI;
                //Define User Space for new ColumnText
                columnText.SetSimpleColumn(imageRect.Left, imageRect.Bottom, imageRect.Right, imageRect.Top, LEFT, Element.ALIGN_MIDDLE);
                //Set desired of signature picture
                Image image = signingAppearance.SignatureGraphic;
                image.ScaleToFit(imageRect.Width, imageRect.Height); // Kich thuoc hinh anh ger 
                Paragraph paragraph = new Paragraph(imageRect.Height);
                // check size signature picture in column, more more center.
                float offsetX = (imageRect.Width - image.ScaledWidth) / 2f;
                float offsetY = (imageRect.Height - image.ScaledHeight) / 2f;
                paragraph.Add(new Chunk(image, offsetX, offsetY, false));
                columnText.AddElement(paragraph);
                columnText.Go();
            }

            // Get size font
            fontSize = signingAppearance.Layer2Font.CalculatedSize;
            // Nếu mẫu ký xuất hiện mô tả chữ ký
            if (signingAppearance.SignatureRenderingMode != PdfSignatureAppearance.RenderingMode.GRAPHIC)
            {
                //Create a new ColumnText to display the description of signing
                iTextSharp.text.Rectangle rect = new iTextSharp.text.Rectangle(descriptionRect.Width, descriptionRect.Height);
                // calculator size font to fit total text
                fontSize = ColumnText.FitText(signingAppearance.Layer2Font, signingAppearance.Layer2Text, rect, 70, PdfWriter.RUN_DIRECTION_NO_BIDI);
                ColumnText columnText = new ColumnText(layer2);
                columnText.RunDirection = PdfWriter.RUN_DIRECTION_NO_BIDI;
                // Define User Space for new ColumnText
                columnText.SetSimpleColumn(new Phrase(signingAppearance.Layer2Text, signingAppearance.Layer2Font), descriptionRect.Left, descriptionRect.Bottom, descriptionRect.Right, descriptionRect.Top, fontSize, Element.ALIGN_LEFT);
                columnText.Go();
            }
        }

        #region Sign
        /// <summary>
        /// Ký lên file PDF
        /// </summary>
        public void Sign()
        {
            FileStream fs = null;

            try
            {
                // Kiểm tra chứng chỉ số có hợp lệ không
                if (m_oX509Certificate == null)
                {
                    throw new Exception("Chứng thư số đang rỗng");
                }
                else if (!CertificateInfo.AcceptAnyCertificate(m_oX509Certificate))
                {
                    throw new Exception("Chứng thư số không đáng tin cậy");
                }

                // Kiểm tra thông tin input
                if (!File.Exists(m_FileInPath))
                {
                    throw new Exception("Tập tin PDF cần ký không tồn tại");
                }

                FileInfo pdfFileInfo = new FileInfo(m_FileInPath);
                if (!".PDF".Equals(pdfFileInfo.Extension, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("Định dạng tập tin cần ký không phải PDF");
                }

                // Lock trong trường hợp ký nhiều văn bản cùng lúc
                lock (lockObj)
                {
                    //Lấy chuỗi chứng thư số ký
                    X509CertificateParser x509CertificateParser = new X509CertificateParser();
                    // The chain holds only the signer's own certificate. No intermediate or root
                    // certificates are embedded in the CMS.
                    Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { x509CertificateParser.ReadCertificate(m_oX509Certificate.RawData) };

                    // PDF nguồn từ tập tin
                    PdfReader pdfReader = new PdfReader(m_FileInPath);
                    // The file is rejected when PdfReader reports it as encrypted. The reader is
                    // closed before throwing so the input file is not left open.
                    if (pdfReader.IsEncrypted())
                    {
                        pdfReader.Close();
                        throw new Exception("Tập tin PDF cần ký đã bị ký");
                    }

                    // PDF đích:  Tập tin           
                    try
                    {
                        // FileMode.Create truncates an existing output file. A failed run
                        // afterwards leaves no old content behind, and the catch block below
                        // deletes the partial file.
                        fs = new FileStream(m_FileOutPath, FileMode.Create);

                    }
                    catch (System.Security.SecurityException secExp) { throw new Exception("Không có quyền ghi vào tập tin PDF đầu ra."); }
                    catch (IOException ioExp) { throw new Exception("Không có thể write tập tin PDF đầu ra"); }

                    // Xử lý vẽ hình
                    int page_number = 1;
                    int width_signature = 140;
                    int height_signature = 55;
                    int offset_width = 2;
                    // Dạng ký hình
                    if (m_enRenderingMode == PdfSignatureAppearance.RenderingMode.GRAPHIC)
                    {                        
                        // In GRAPHIC mode the box keeps the image's aspect ratio at a fixed
                        // height. A 300x100 image gives 300 * 55 / 100 = 165 points wide. This
                        // uses integer division, and m_image must be set with a non-zero height.
                        width_signature = m_image.Width * height_signature / m_image.Height;
                    }

                    Rectangle page_size = pdfReader.GetPageSize(page_number);
                    int x_signature = offset_width;
                    // For an A4 page 842 points high with the 55-point box this gives y = 842 - 55
                    // - 2 = 785. The box therefore starts at the top-left corner, 2 points in from
                    // the left and top edges.
                    int y_signature = (int)page_size.Height - height_signature - offset_width;

                    List<string> listSigningHasExits = pdfReader.AcroFields.GetSignatureNames();
                    // Ktra ok ko
                    foreach (string existNameSigning in listSigningHasExits)
                    {
                        // Only the first widget position of each signature field is used. A field
                        // shown on several pages or places is tested against its first placement
                        // only.
                        AcroFields.FieldPosition existSigningPosition = pdfReader.AcroFields.GetFieldPositions(existNameSigning)[0];
                        // The field rectangle is truncated to whole points, so both rectangles are
                        // compared in the same integer PDF user space, with the origin at the
                        // bottom-left.
                        System.Drawing.Rectangle existRect = new System.Drawing.Rectangle((Int32)existSigningPosition.position.Left, (Int32)existSigningPosition.position.Bottom, (Int32)existSigningPosition.position.Width, (Int32)existSigningPosition.position.Height);
                        System.Drawing.Rectangle signingRect = new System.Drawing.Rectangle(x_signature, y_signature, width_signature, height_signature);                        
                        // Each existing signature on the same page is tested once, in list order,
                        // against the box's current position. On overlap the box moves just right
                        // of that field with a 2-point gap. If that would cross the right page
                        // edge, the box goes to the field's left side instead. Boxes already
                        // passed in the list are not checked again after a move.
                        if (existSigningPosition.page == page_number && signingRect.IntersectsWith(existRect)) { // Nếu có bị trùng, ta dịch qua
                            int newXPos = existRect.Left + existRect.Width + offset_width;
                            if (newXPos + width_signature > page_size.Width) // Nếu tịnh tiến sang bên phải bị vượt, thì dịch về bên trái
                                x_signature = existRect.Left - width_signature - offset_width;
                            else
                                x_signature = newXPos;
                        }
                    }

                    bool hasSigningExits = listSigningHasExits.Count > 0;

                    // Dấu thời gian thì không khóa tài liệu
                    // Open for stamp
                    PdfStamper pdfStamp = PdfStamper.CreateSignature(pdfReader, fs, (char)0, null, true);

                    // SHA-256 is the digest used for the signature. The certificate needs an
                    // accessible private key for MakeSignature to sign with it.
                    IExternalSignature externalSignature = new X509Certificate2Signature(m_oX509Certificate, "SHA-256");
                    // Lấy thông tin do ký
                    PdfSignatureAppearance signingAppearance = pdfStamp.SignatureAppearance;
                    // Thiết lập vùng vẽ ký
                    signingAppearance.SetVisibleSignature(new Rectangle(x_signature, y_signature, x_signature + width_signature, y_signature + height_signature), page_number, signingAppearance.GetNewSigName());

                    // Thiết lập loại ký số
                    signingAppearance.SignatureRenderingMode = m_enRenderingMode;
                    // Thời diểm ký
                    signingAppearance.SignDate = DateTime.Now;
                    // Lý do ký
                    signingAppearance.Reason = m_strReason;
                    // Vị trí ký
                    signingAppearance.Location = m_strLocation;
                    // Contact is only set when non-empty, so the appearance keeps the library
                    // default when no contact is given.
                    if (!string.IsNullOrEmpty(m_strContact))
                    {// Cần thiết cho TSA ký số
                        signingAppearance.Contact = m_strContact; // Thông tin liên lạc
                    }

                    //  Set signature appearance visibility and layer 2
                    signingAppearance.Acro6Layers = true;
                    // Xác định loại ký
                    if (!hasSigningExits)
                    {
                        // Chỉ cho phép ký thêm
                        signingAppearance.CertificationLevel = PdfSignatureAppearance.CERTIFIED_FORM_FILLING_AND_ANNOTATIONS;
                    }
                                        
                    string strSigningDesc = GetPersonalCertSigningDesc();
                    // Helvetica
                    float sizeLayer2FontToFixText = 5f;
                    // The font comes from embedded resource bytes, so signing does not depend on
                    // fonts installed on the machine. IDENTITY_H allows the Vietnamese diacritics
                    // used in the description.
                    byte[] myriadpro_regular = CryptoLib02.Properties.Resources.MyriadPro;
                    BaseFont signingFont = BaseFont.CreateFont("MyriadPro-Regular.ttf", BaseFont.IDENTITY_H, BaseFont.EMBEDDED, true, myriadpro_regular, null);
                    // Set nhúng font vào chữ ký khi dọn dẹp      
                    signingFont.Subset = false;
                    Font signingLV2Font = new Font(signingFont, sizeLayer2FontToFixText, Font.NORMAL);
                    // Get the user rectangle for layer 2

                    Rectangle layer2Rect = new Rectangle(x_signature, y_signature, x_signature + width_signature - 2, y_signature + height_signature - 2);
                    // Chữ ký có hình thì gắn hình vào chữ ký
                    if (m_enRenderingMode != PdfSignatureAppearance.RenderingMode.DESCRIPTION)
                    {
                        // Every mode except DESCRIPTION needs an image, so m_image must be set for
                        // GRAPHIC and GRAPHIC_AND_DESCRIPTION.
                        signingAppearance.SignatureGraphic = Image.GetInstance(m_image, m_image.RawFormat);
                    }

                    // This fitted size only goes into a local variable. DrawVisibleSigningImg
                    // computes its own fit for the description area.
                    sizeLayer2FontToFixText = ColumnText.FitText(signingLV2Font, strSigningDesc, layer2Rect, 70, PdfWriter.RUN_DIRECTION_NO_BIDI);
                    signingAppearance.Layer2Text = strSigningDesc;
                    signingAppearance.Layer2Font = signingLV2Font;

                    // Drawing happens after Layer2Text, Layer2Font, SignatureGraphic and the
                    // rendering mode are set, because the drawing method reads all of them from
                    // the appearance.
                    DrawVisibleSigningImg(signingAppearance, layer2Rect);

					// A timestamp is requested only when a TSA address is set. The proxy applies
					// only to that request.
					ITSAClient tsaClient = null;
					if ( !string.IsNullOrEmpty(m_strTsaAddress) )
					{
						TSAClientBouncyCastle tsc = new TSAClientBouncyCastle( m_strTsaAddress, null, null );
						if ( m_oTsaProxy != null )
                            tsc.Proxy = m_oTsaProxy;
						tsaClient = tsc;
					}

					try
					{
						// An estimated size of 0 lets iText choose the space reserved for the
						// signature container, which includes room for a timestamp token when
						// tsaClient is set. No CRL or OCSP data is embedded.
						MakeSignature.SignDetached(signingAppearance, externalSignature, chain, null, null, tsaClient, 0, CryptoStandard.CMS);
					}
					catch(System.Exception ex)
					{
						ErrorLogger.Log(ex);
                        // The original exception is logged, then wrapped with the same message so
                        // callers still get it as InnerException.
                        throw new System.Exception(ex.Message, ex);
					}
                }
                return;
            }
            catch (System.Exception ex)
            {
                // Đóng tập tin đầu ra nếu đã mở
                if (fs != null)
                    fs.Close();

                // Xóa tập tin đầu ra chưa ký (nếu có)
                if (File.Exists(m_FileOutPath))
                {
                    try
                    {
                        File.Delete(m_FileOutPath);
                    }
                    catch
                    {
                    }
                }
                throw ex;
            }
            finally
            {         
                // Closing again after the catch has already closed the stream does no harm, since
                // FileStream.Close may be called more than once.
                if (fs != null)
                    fs.Close();
            }
        }

        /// <summary>
        /// Ký tại toạ độ (phần trăm kích thước trang) trên trang chỉ định
        /// </summary>
        public void Sign(int numPage, float xpos, float ypos, int w, int h)
        {
            FileStream fs = null;

            try
            {
                // Kiểm tra chứng chỉ số có hợp lệ không
                if (m_oX509Certificate == null)
                {
                    throw new Exception("Chứng thư số đang rỗng");
                }
                else if (!CertificateInfo.AcceptAnyCertificate(m_oX509Certificate))
                {
                    throw new Exception("Chứng thư số không đáng tin cậy");
                }

                // Kiểm tra thông tin input
                if (!File.Exists(m_FileInPath))
                {
                    throw new Exception("Tập tin PDF cần ký không tồn tại");
                }

                // Lock trong trường hợp ký nhiều văn bản cùng lúc
                lock (lockObj)
                {
                    //Lấy chuỗi chứng thư số ký
                    X509CertificateParser x509CertificateParser = new X509CertificateParser();
                    Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { x509CertificateParser.ReadCertificate(m_oX509Certificate.RawData) };

                    // PDF nguồn từ tập tin
                    PdfReader pdfReader = new PdfReader(m_FileInPath);
                    if (pdfReader.IsEncrypted())
                    {
                        pdfReader.Close();
                        throw new Exception("Tập tin PDF cần ký đã bị ký");
                    }

                    // PDF đích:  Tập tin           
                    try
                    {
                        fs = new FileStream(m_FileOutPath, FileMode.Create);

                    }
                    catch (System.Security.SecurityException secExp) { throw new Exception("Không có quyền ghi vào tập tin PDF đầu ra."); }
                    catch (IOException ioExp) { throw new Exception("Không có thể write tập tin PDF đầu ra"); }

                    // Xử lý vẽ hình
                    int page_number = numPage;
                    // Page 0 or any number past the end selects the last page. Negative numbers
                    // select page 1. For a 10-page file, 12 becomes 10 and -3 becomes 1.
                    if (page_number == 0 || page_number > pdfReader.NumberOfPages)
                    {
                        page_number = pdfReader.NumberOfPages;
                    }
                    else if (page_number < 0)
                    {
                        page_number = 1;
                    }

                    Rectangle page_size = pdfReader.GetPageSize(page_number);

                    // xpos and ypos are percentages of the page size, measured from the
                    // bottom-left corner. On a 595-point-wide page, xpos 50 gives 297.5, which
                    // Math.Round (to even) makes 298.
                    var signatureX = Convert.ToInt32(Math.Round(page_size.Width * xpos / 100));
                    // If the box would cross the right edge, it is pulled back so its right side
                    // meets the edge. With width 595 and w 140, x becomes 455.
                    if (signatureX + w > page_size.Width)
                    {
                        signatureX = (int) Math.Round(page_size.Width - w);
                    }

                    var signatureY = Convert.ToInt32(Math.Round(page_size.Height * ypos / 100));
                    // The same clamp applies vertically against the top edge.
                    if (signatureY + h > page_size.Height)
                    {
                        signatureY = (int) Math.Round(page_size.Height - h);
                    }

                    var listSigningHasExits = pdfReader.AcroFields.GetSignatureNames();

                    var hasSigningExits = listSigningHasExits.Count > 0;

                    var x_signature = signatureX;
                    var y_signature = signatureY;
                    var width_signature = w;
                    var height_signature = h;
                    var offset_width = 2;

                    // The GRAPHIC width change comes after the clamp above, so a wide image is
                    // clamped again to its new width before the overlap check runs.
                    if (m_enRenderingMode == PdfSignatureAppearance.RenderingMode.GRAPHIC)
                    {                        
                        width_signature = m_image.Width * height_signature / m_image.Height;
                        if (x_signature + width_signature > page_size.Width)
                        {
                            x_signature = (int)Math.Round(page_size.Width - width_signature);
                        }
                    }

                    // Ktra ok ko
                    foreach (string existNameSigning in listSigningHasExits)
                    {
                        AcroFields.FieldPosition existSigningPosition = pdfReader.AcroFields.GetFieldPositions(existNameSigning)[0];
                        System.Drawing.Rectangle existRect = new System.Drawing.Rectangle((Int32)existSigningPosition.position.Left, (Int32)existSigningPosition.position.Bottom, (Int32)existSigningPosition.position.Width, (Int32)existSigningPosition.position.Height);
                        System.Drawing.Rectangle signingRect = new System.Drawing.Rectangle(x_signature, y_signature, width_signature, height_signature);                        
                        if (existSigningPosition.page == page_number && signingRect.IntersectsWith(existRect)) { // Nếu có bị trùng, ta dịch qua
                            int newXPos = existRect.Left + existRect.Width + offset_width;
                            if (newXPos + width_signature > page_size.Width) // Nếu tịnh tiến sang bên phải bị vượt, thì dịch về bên trái
                                x_signature = existRect.Left - width_signature - offset_width;
                            else
                                x_signature = newXPos;
                        }
                    }

                    // Dấu thời gian thì không khóa tài liệu
                    // Open for stamp
                    PdfStamper pdfStamp = PdfStamper.CreateSignature(pdfReader, fs, (char)0, null, true);

                    IExternalSignature externalSignature = new X509Certificate2Signature(m_oX509Certificate, "SHA-256");
                    // Lấy thông tin do ký
                    PdfSignatureAppearance signingAppearance = pdfStamp.SignatureAppearance;
                    // Thiết lập vùng vẽ ký
                    signingAppearance.SetVisibleSignature(new Rectangle(x_signature, y_signature, x_signature + width_signature, y_signature + height_signature), page_number, signingAppearance.GetNewSigName());

                    // Thiết lập loại ký số
                    signingAppearance.SignatureRenderingMode = m_enRenderingMode;
                    // Thời diểm ký
                    signingAppearance.SignDate = DateTime.Now;
                    // Lý do ký
                    signingAppearance.Reason = m_strReason;
                    // Vị trí ký
                    signingAppearance.Location = m_strLocation;
                    if (!string.IsNullOrEmpty(m_strContact))
                    {// Cần thiết cho TSA ký số
                        signingAppearance.Contact = m_strContact; // Thông tin liên lạc
                    }

                    //  Set signature appearance visibility and layer 2
                    signingAppearance.Acro6Layers = true;
                    // Xác định loại ký
                    if (!hasSigningExits)
                    {
                        // Chỉ cho phép ký thêm
                        signingAppearance.CertificationLevel = PdfSignatureAppearance.CERTIFIED_FORM_FILLING_AND_ANNOTATIONS;
                    }
                    string strSigningDesc = GetPersonalCertSigningDesc();
                    // Helvetica
                    float sizeLayer2FontToFixText = 5f;
                    byte[] myriadpro_regular = CryptoLib02.Properties.Resources.MyriadPro;
                    BaseFont signingFont = BaseFont.CreateFont("MyriadPro-Regular.ttf", BaseFont.IDENTITY_H, BaseFont.EMBEDDED, true, myriadpro_regular, null);
                    // Set nhúng font vào chữ ký khi dọn dẹp      
                    signingFont.Subset = false;
                    Font signingLV2Font = new Font(signingFont, sizeLayer2FontToFixText, Font.NORMAL);
                    // Get the user rectangle for layer 2

                    Rectangle layer2Rect = new Rectangle(x_signature, y_signature, x_signature + width_signature - 2, y_signature + height_signature - 2);
                    // Chữ ký có hình thì gắn hình vào chữ ký
                    if (m_enRenderingMode != PdfSignatureAppearance.RenderingMode.DESCRIPTION)
                    {
                        signingAppearance.SignatureGraphic = Image.GetInstance(m_image, m_image.RawFormat);
                    }

                    sizeLayer2FontToFixText = ColumnText.FitText(signingLV2Font, strSigningDesc, layer2Rect, 70, PdfWriter.RUN_DIRECTION_NO_BIDI);
                    signingAppearance.Layer2Text = strSigningDesc;
                    signingAppearance.Layer2Font = signingLV2Font;
                    DrawVisibleSigningImg(signingAppearance, layer2Rect);

                    ITSAClient tsaClient = null;
                    if (!string.IsNullOrEmpty(m_strTsaAddress))
                    {
                        TSAClientBouncyCastle tsc = new TSAClientBouncyCastle(m_strTsaAddress, null, null);
                        if (m_oTsaProxy != null)
                            tsc.Proxy = m_oTsaProxy;
                        tsaClient = tsc;
                    }

                    try
                    {
                        MakeSignature.SignDetached(signingAppearance, externalSignature, chain, null, null, tsaClient, 0, CryptoStandard.CMS);
                    }
                    catch (System.Exception ex)
                    {
                        ErrorLogger.Log(ex);
                        throw new System.Exception("Signing duoc xu ly: " + ex.Message, ex);
                    }
                }
                return;
            }
            catch (System.Exception ex)
            {
                // Đóng tập tin đầu ra nếu đã mở
                if (fs != null)
                    fs.Close();

                // Xóa tập tin đầu ra chưa ký (nếu có)
                if (File.Exists(m_FileOutPath))
                {
                    try
                    {
                        File.Delete(m_FileOutPath);
                    }
                    catch
                    {
                    }
                }
                throw ex;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }

        }

        /// <summary>
        /// Ký tại toạ độ tuyệt đối trên trang chỉ định
        /// </summary>
        public void Sign(int numPage, int xpos, int ypos, int w, int h)
        {
            FileStream fs = null;

            try
            {
                // Kiểm tra chứng chỉ số có hợp lệ không
                if (m_oX509Certificate == null)
                {
                    throw new Exception("Chứng thư số đang rỗng");
                }
                else if (!CertificateInfo.AcceptAnyCertificate(m_oX509Certificate))
                {
                    throw new Exception("Chứng thư số không đáng tin cậy");
                }

                // Kiểm tra thông tin input
                if (!File.Exists(m_FileInPath))
                {
                    throw new Exception("Tập tin PDF cần ký không tồn tại");
                }

                CertificateInfo certInfo = new CertificateInfo(m_oX509Certificate);

                //Lấy chuỗi chứng thư số ký
                X509CertificateParser x509CertificateParser = new X509CertificateParser();
                Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { x509CertificateParser.ReadCertificate(m_oX509Certificate.RawData) };

                // PDF nguồn từ tập tin
                PdfReader pdfReader = new PdfReader(m_FileInPath);
                if (pdfReader.IsEncrypted())
                {
                    pdfReader.Close();
                    throw new Exception("Tập tin PDF cần ký đã bị ký");
                }

                // PDF đích:  Tập tin
                try
                {
                    fs = new FileStream(m_FileOutPath, FileMode.Create);
                }
                catch (System.Security.SecurityException secExp) { throw new Exception("Không có quyền ghi vào tập tin PDF đầu ra."); }
                catch (IOException ioExp) { throw new Exception("Không có thể write tập tin PDF đầu ra"); }

                // Lấy thông tin do ký
                PdfSignatureAppearance signingAppearance = PdfStamper.CreateSignature(pdfReader, fs, (char)0, null, true).SignatureAppearance;
                // Thiết lập vùng vẽ ký
                signingAppearance.SetVisibleSignature(new Rectangle(xpos, ypos, xpos + w, ypos + h), numPage, null);
                // Thời diểm ký
                signingAppearance.SignDate = DateTime.Now;
                // Lý do ký, mặc định theo chứng thư số
                signingAppearance.Reason = string.IsNullOrEmpty(m_strReason) ? string.Format("Ký số bởi: {0}", certInfo.ToString()) : m_strReason;
                // Vị trí ký
                signingAppearance.Location = string.IsNullOrEmpty(m_strLocation) ? "Không xác định" : m_strLocation;
                signingAppearance.Acro6Layers = true;

                string strSigningDesc = GetPersonalCertSigningDesc();
                float sizeLayer2FontToFixText = 5f;
                byte[] myriadpro_regular = CryptoLib02.Properties.Resources.MyriadPro;
                BaseFont signingFont = BaseFont.CreateFont("MyriadPro-Regular.ttf", BaseFont.IDENTITY_H, BaseFont.EMBEDDED, true, myriadpro_regular, null);
                signingFont.Subset = false;
                Font signingLV2Font = new Font(signingFont, sizeLayer2FontToFixText, Font.NORMAL);

                // Vùng mô tả chữ ký tuỳ theo kiểu ký và tỉ lệ khung ký
                Rectangle layer2Rect = new Rectangle(xpos, ypos, xpos + w - 2, ypos + h - 2);
                if (m_enRenderingMode == PdfSignatureAppearance.RenderingMode.DESCRIPTION)
                {
                    layer2Rect = new Rectangle(xpos, ypos, xpos + w - 2, ypos + h - 10);
                }
                else if (w / h >= 2)
                {
                    layer2Rect = new Rectangle(xpos, ypos, xpos + w / 2 - 2, ypos + h - 8);
                }
                else
                {
                    layer2Rect = new Rectangle(xpos, ypos, xpos + w / 2 - 2, ypos + h - 2);
                }

                sizeLayer2FontToFixText = ColumnText.FitText(signingLV2Font, strSigningDesc, layer2Rect, 70, PdfWriter.RUN_DIRECTION_DEFAULT);
                // Không có hình thì dùng hình mặc định
                if (m_image != null)
                {
                    signingAppearance.SignatureGraphic = Image.GetInstance(m_image, m_image.RawFormat);
                }
                else
                {
                    // With no SignatureImage set, the built-in resource image is used, so this
                    // overload works without m_image in every mode.
                    signingAppearance.SignatureGraphic = Image.GetInstance(CryptoLib02.Properties.Resources.sigImg, CryptoLib02.Properties.Resources.sigImg.RawFormat);
                }
                // Thiết lập loại ký số
                signingAppearance.SignatureRenderingMode = m_enRenderingMode;
                signingAppearance.Layer2Text = strSigningDesc;
                signingAppearance.Layer2Font = signingLV2Font;

                ITSAClient tsaClient = null;
                if (!string.IsNullOrEmpty(m_strTsaAddress))
                {
                    // This overload creates the TSA client without applying the Proxy property.
                    tsaClient = new TSAClientBouncyCastle(m_strTsaAddress, null, null);
                }

                IExternalSignature externalSignature = new X509Certificate2Signature(m_oX509Certificate, "SHA-256");
                MakeSignature.SignDetached(signingAppearance, externalSignature, chain, null, null, tsaClient, 0, CryptoStandard.CMS);
                return;
            }
            catch (System.Exception ex)
            {
                // Đóng tập tin đầu ra nếu đã mở
                if (fs != null)
                    fs.Close();

                // Xóa tập tin đầu ra chưa ký (nếu có)
                if (File.Exists(m_FileOutPath))
                {
                    try
                    {
                        File.Delete(m_FileOutPath);
                    }
                    catch
                    {
                    }
                }
                throw ex;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }

        /// <summary>
        /// Ký tại toạ độ tuyệt đối trên trang chỉ định, có góc quay
        /// </summary>
        public void Sign(int numPage, int xpos, int ypos, int w, int h, int rotationAngle)
        {
            FileStream fs = null;

            try
            {
                // Kiểm tra chứng chỉ số có hợp lệ không
                if (m_oX509Certificate == null)
                {
                    throw new Exception("Chứng thư số đang rỗng");
                }

                // Kiểm tra thông tin input
                if (!File.Exists(m_FileInPath))
                {
                    throw new Exception("Tập tin PDF cần ký không tồn tại");
                }

                // Lock trong trường hợp ký nhiều văn bản cùng lúc
                lock (lockObj)
                {
                    //Lấy chuỗi chứng thư số ký
                    X509CertificateParser x509CertificateParser = new X509CertificateParser();
                    Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { x509CertificateParser.ReadCertificate(m_oX509Certificate.RawData) };

                    // PDF nguồn từ tập tin
                    PdfReader pdfReader = new PdfReader(m_FileInPath);
                    if (pdfReader.IsEncrypted())
                    {
                        pdfReader.Close();
                        throw new Exception("Tập tin PDF cần ký đã bị ký");
                    }

                    // PDF đích:  Tập tin
                    try
                    {
                        fs = new FileStream(m_FileOutPath, FileMode.Create);
                    }
                    catch (System.Security.SecurityException secExp) { throw new Exception("Không có quyền ghi vào tập tin PDF đầu ra."); }
                    catch (IOException ioExp) { throw new Exception("Không có thể write tập tin PDF đầu ra"); }

                    int page_number = numPage;
                    if (page_number == 0 || page_number > pdfReader.NumberOfPages)
                    {
                        page_number = pdfReader.NumberOfPages;
                    }
                    else if (page_number < 0)
                    {
                        page_number = 1;
                    }

                    // Only the presence of existing signatures is used here. This overload does
                    // not move the box away from them.
                    bool hasSigningExits = pdfReader.AcroFields.GetSignatureNames().Count > 0;

                    // Lấy thông tin do ký
                    PdfSignatureAppearance signingAppearance = PdfStamper.CreateSignature(pdfReader, fs, (char)0, null, true).SignatureAppearance;
                    // Thiết lập vùng vẽ ký
                    signingAppearance.SetVisibleSignature(new Rectangle(xpos, ypos, xpos + w, ypos + h), page_number, signingAppearance.GetNewSigName());

                    // Thiết lập loại ký số
                    signingAppearance.SignatureRenderingMode = m_enRenderingMode;
                    // Thời diểm ký
                    signingAppearance.SignDate = DateTime.Now;
                    // Lý do ký
                    signingAppearance.Reason = m_strReason;
                    // Vị trí ký
                    signingAppearance.Location = m_strLocation;
                    // Thông tin liên lạc
                    signingAppearance.Contact = m_strContact;

                    signingAppearance.Acro6Layers = true;
                    // Xác định loại ký
                    if (!hasSigningExits)
                    {
                        // Chỉ cho phép điền biểu mẫu và ký thêm
                        signingAppearance.CertificationLevel = PdfSignatureAppearance.CERTIFIED_FORM_FILLING;
                    }

                    string strSigningDesc = GetPersonalCertSigningDesc();
                    float sizeLayer2FontToFixText = 5f;
                    byte[] myriadpro_regular = CryptoLib02.Properties.Resources.MyriadPro;
                    BaseFont signingFont = BaseFont.CreateFont("MyriadPro-Regular.ttf", BaseFont.IDENTITY_H, BaseFont.EMBEDDED, true, myriadpro_regular, null);
                    // This overload embeds only the glyphs used, unlike the others, which embed
                    // the full font.
                    signingFont.Subset = true;
                    Font signingLV2Font = new Font(signingFont, sizeLayer2FontToFixText, Font.NORMAL);

                    Rectangle layer2Rect = new Rectangle(xpos, ypos, xpos + w - 2, ypos + h - 2);
                    // Chữ ký có hình thì gắn hình vào chữ ký
                    if (m_enRenderingMode != PdfSignatureAppearance.RenderingMode.DESCRIPTION)
                    {
                        signingAppearance.SignatureGraphic = Image.GetInstance(m_image, m_image.RawFormat);
                    }

                    sizeLayer2FontToFixText = ColumnText.FitText(signingLV2Font, strSigningDesc, layer2Rect, 70, PdfWriter.RUN_DIRECTION_NO_BIDI);
                    signingAppearance.Layer2Text = strSigningDesc;
                    signingAppearance.Layer2Font = signingLV2Font;
                    // The rotation index is passed on so the drawing method can rotate the layer 2
                    // content to match the page.
                    DrawVisibleSigningImg(signingAppearance, layer2Rect, rotationAngle);

                    ITSAClient tsaClient = null;
                    if (!string.IsNullOrEmpty(m_strTsaAddress))
                    {
                        TSAClientBouncyCastle tsc = new TSAClientBouncyCastle(m_strTsaAddress, null, null);
                        if (m_oTsaProxy != null)
                            tsc.Proxy = m_oTsaProxy;
                        tsaClient = tsc;
                    }

                    try
                    {
                        IExternalSignature externalSignature = new X509Certificate2Signature(m_oX509Certificate, "SHA-256");
                        MakeSignature.SignDetached(signingAppearance, externalSignature, chain, null, null, tsaClient, 0, CryptoStandard.CMS);
                    }
                    catch (System.Exception ex)
                    {
                        ErrorLogger.Log(ex);
                        throw new System.Exception("Signing duoc xu ly: " + ex.Message, ex);
                    }
                }
                return;
            }
            catch (System.Exception ex)
            {
                // Đóng tập tin đầu ra nếu đã mở
                if (fs != null)
                    fs.Close();

                // Xóa tập tin đầu ra chưa ký (nếu có)
                if (File.Exists(m_FileOutPath))
                {
                    try
                    {
                        File.Delete(m_FileOutPath);
                    }
                    catch
                    {
                    }
                }
                throw ex;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }

        public void Sign(int numPage, float xpos, float ypos, int w, int h, int rotationAngle)
        {
            FileStream fs = null;

            try
            {
                // Kiểm tra chứng chỉ số có hợp lệ không
                if (m_oX509Certificate == null)
                {
                    throw new Exception("Chứng thư số đang rỗng");
                }
                else if (!CertificateInfo.AcceptAnyCertificate(m_oX509Certificate))
                {
                    throw new Exception("Chứng thư số không đáng tin cậy");
                }

                // Kiểm tra thông tin input
                if (!File.Exists(m_FileInPath))
                {
                    throw new Exception("Tập tin PDF cần ký không tồn tại");
                }

                // Lock trong trường hợp ký nhiều văn bản cùng lúc
                lock (lockObj)
                {
                    //Lấy chuỗi chứng thư số ký
                    X509CertificateParser x509CertificateParser = new X509CertificateParser();
                    Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { x509CertificateParser.ReadCertificate(m_oX509Certificate.RawData) };

                    // PDF nguồn từ tập tin
                    PdfReader pdfReader = new PdfReader(m_FileInPath);
                    if (pdfReader.IsEncrypted())
                    {
                        pdfReader.Close();
                        throw new Exception("Tập tin PDF cần ký đã bị ký");
                    }

                    // PDF đích:  Tập tin           
                    try
                    {
                        fs = new FileStream(m_FileOutPath, FileMode.Create);

                    }
                    catch (System.Security.SecurityException secExp) { throw new Exception("Không có quyền ghi vào tập tin PDF đầu ra."); }
                    catch (IOException ioExp) { throw new Exception("Không có thể write tập tin PDF đầu ra"); }

                    // Xử lý vẽ hình
                    int page_number = numPage;
                    if (page_number == 0 || page_number > pdfReader.NumberOfPages)
                    {
                        page_number = pdfReader.NumberOfPages;
                    }
                    else if (page_number < 0)
                    {
                        page_number = 1;
                    }

                    List<string> listSigningHasExits = pdfReader.AcroFields.GetSignatureNames();

                    bool hasSigningExits = listSigningHasExits.Count > 0;

                    // The rotated page size is used here, so the percentages follow the page as
                    // displayed. A landscape-rotated A4 page gives 842 x 595.
                    Rectangle page_size = pdfReader.GetPageSizeWithRotation(page_number);
                    int signatureX = (int)Math.Round((page_size.Width * xpos / 100));
                    if (signatureX + w > page_size.Width)
                    {
                        signatureX = (int)Math.Round((page_size.Width) - w);
                    }
                    int signatureY = (int)Math.Round((page_size.Height * ypos / 100));
                    if (signatureY + h > page_size.Height)
                    {
                        signatureY = (int)Math.Round((page_size.Height) - h);
                    }

                    int x_signature = signatureX;
                    int y_signature = signatureY;
                    int width_signature = w;
                    int height_signature = h;
                    int offset_width = 2;
                    // An odd rotationAngle means a quarter turn, so the box's width and height
                    // swap. A 140x55 request becomes 55x140 on the page.
                    if (rotationAngle % 2 == 1)
                    {
                        int temp = width_signature;
                        width_signature = height_signature;
                        height_signature = temp;
                    }

                    // After the swap the box is clamped again, 2 points in from the edge. With
                    // width 595 and a 55-wide box, x becomes 540 - 2 = 538.
                    if (x_signature + width_signature > page_size.Width)
                    {
                        x_signature = (int)(Math.Round(page_size.Width - width_signature) - offset_width);
                    }
                    if (y_signature + height_signature > page_size.Height)
                    {
                        y_signature = (int)(Math.Round(page_size.Height - height_signature) - offset_width);
                    }


                    if (m_enRenderingMode == PdfSignatureAppearance.RenderingMode.GRAPHIC)
                    {                        
                        width_signature = m_image.Width * height_signature / m_image.Height;
                        if (x_signature + width_signature > page_size.Width)
                        {
                            x_signature = (int)(Math.Round(page_size.Width - width_signature) - offset_width);
                        }
                    }

                    // Ktra ok ko
                    foreach (string existNameSigning in listSigningHasExits)
                    {
                        AcroFields.FieldPosition existSigningPosition = pdfReader.AcroFields.GetFieldPositions(existNameSigning)[0];
                        System.Drawing.Rectangle existRect = new System.Drawing.Rectangle((Int32)existSigningPosition.position.Left, (Int32)existSigningPosition.position.Bottom, (Int32)existSigningPosition.position.Width, (Int32)existSigningPosition.position.Height);
                        System.Drawing.Rectangle signingRect = new System.Drawing.Rectangle(x_signature, y_signature, width_signature, height_signature);                        
                        if (existSigningPosition.page == page_number && signingRect.IntersectsWith(existRect)) { // Nếu có bị trùng, ta dịch qua
                            int newXPos = existRect.Left + existRect.Width + offset_width;
                            if (newXPos + width_signature > page_size.Width) // Nếu tịnh tiến sang bên phải bị vượt, thì dịch về bên trái
                                x_signature = existRect.Left - width_signature - offset_width;
                            else
                                x_signature = newXPos;
                        }
                    }

                    //Dấu thời gian thì không khóa tài liệu
                    //Open for stamp
                    PdfStamper pdfStamp = PdfStamper.CreateSignature(pdfReader, fs, (char)0, null, true);

                    IExternalSignature externalSignature = new X509Certificate2Signature(m_oX509Certificate, "SHA-256");
                    // Lấy thông tin do ký
                    PdfSignatureAppearance signingAppearance = pdfStamp.SignatureAppearance;
                    // Thiết lập vùng vẽ ký
                    signingAppearance.SetVisibleSignature(new Rectangle(x_signature, y_signature, x_signature + width_signature, y_signature + height_signature), page_number, signingAppearance.GetNewSigName());

                    // Thiết lập loại ký số
                    signingAppearance.SignatureRenderingMode = m_enRenderingMode;
                    // Thời diểm ký
                    signingAppearance.SignDate = DateTime.Now;
                    // Lý do ký
                    signingAppearance.Reason = m_strReason;
                    // Vị trí ký
                    signingAppearance.Location = m_strLocation;
                    if (!string.IsNullOrEmpty(m_strContact))
                    {// Cần thiết cho TSA ký số
                        signingAppearance.Contact = m_strContact; // Thông tin liên lạc
                    }

                    //  Set signature appearance visibility and layer 2
                    signingAppearance.Acro6Layers = true;
                    // Xác định loại ký
                    if (!hasSigningExits)
                    {
                        // Chỉ cho phép ký thêm
                        signingAppearance.CertificationLevel = PdfSignatureAppearance.CERTIFIED_FORM_FILLING_AND_ANNOTATIONS;
                    }

                    string strSigningDesc = GetPersonalCertSigningDesc();
                    // Helvetica
                    float sizeLayer2FontToFixText = 5f;
                    byte[] myriadpro_regular = CryptoLib02.Properties.Resources.MyriadPro;
                    BaseFont signingFont = BaseFont.CreateFont("MyriadPro-Regular.ttf", BaseFont.IDENTITY_H, BaseFont.EMBEDDED, true, myriadpro_regular, null);
                    // Set nhúng font vào chữ ký khi dọn dẹp      
                    signingFont.Subset = false;
                    Font signingLV2Font = new Font(signingFont, sizeLayer2FontToFixText, Font.NORMAL);
                    // Get the user rectangle for layer 2

                    Rectangle layer2Rect = new Rectangle(x_signature, y_signature, x_signature + width_signature - 2, y_signature + height_signature - 2);
                    // Chữ ký có hình thì gắn hình vào chữ ký
                    if (m_enRenderingMode != PdfSignatureAppearance.RenderingMode.DESCRIPTION)
                    {
                        signingAppearance.SignatureGraphic = Image.GetInstance(m_image, m_image.RawFormat);
                    }

                    sizeLayer2FontToFixText = ColumnText.FitText(signingLV2Font, strSigningDesc, layer2Rect, 70, PdfWriter.RUN_DIRECTION_NO_BIDI);
                    signingAppearance.Layer2Text = strSigningDesc;
                    signingAppearance.Layer2Font = signingLV2Font;
                    DrawVisibleSigningImg(signingAppearance, layer2Rect, rotationAngle);

                    ITSAClient tsaClient = null;
                    if (!string.IsNullOrEmpty(m_strTsaAddress))
                    {
                        TSAClientBouncyCastle tsc = new TSAClientBouncyCastle(m_strTsaAddress, null, null);
                        if (m_oTsaProxy != null)
                            tsc.Proxy = m_oTsaProxy;
                        tsaClient = tsc;
                    }

                    try
                    {
                        MakeSignature.SignDetached(signingAppearance, externalSignature, chain, null, null, tsaClient, 0, CryptoStandard.CMS);
                    }
                    catch (System.Exception ex)
                    {
                        ErrorLogger.Log(ex);
                        throw new System.Exception("Signing duoc xu ly: " + ex.Message, ex);
                    }
                }
                return;
            }
            catch (System.Exception ex)
            {
                // Đóng tập tin đầu ra nếu đã mở
                if (fs != null)
                    fs.Close();

                // Xóa tập tin đầu ra chưa ký (nếu có)
                if (File.Exists(m_FileOutPath))
                {
                    try
                    {
                        File.Delete(m_FileOutPath);
                    }
                    catch
                    {
                    }
                }
                throw ex;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }

        }
        #endregion
    }
}
