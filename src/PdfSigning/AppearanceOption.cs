using System;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace PdfSigning
{
    /// <summary>
    /// Mẫu chữ ký: cách hiển thị, các dòng mô tả, hình ảnh và vị trí chữ ký trên trang.
    /// </summary>
    internal class AppearanceOption
    {
        public AppearanceOption(string name, string imagePath)
        {
            Name = name;
            ImagePath = imagePath;
            ExtraText = "";
            Org = "";
            Page = 1;
            Width = 140;
            Height = 55;
        }

        public string Name { get; set; }

        /// <summary>
        /// Đường dẫn tập tin hình ảnh của chữ ký
        /// </summary>
        public string ImagePath { get; set; }

        /// <summary>
        /// 0: chỉ mô tả, 1: chỉ hình ảnh, 2: hình ảnh và mô tả
        /// </summary>
        public int DisplayMode { get; set; }

        public bool ShowSignerName { get; set; }

        public bool ShowSubjectDetails { get; set; }

        public bool ShowIdentifier { get; set; }

        public bool ShowSigningDate { get; set; }

        public bool ShowExtraText { get; set; }

        public string ExtraText { get; set; }

        public string Org { get; set; }

        /// <summary>
        /// Trang ký; 0 là trang cuối
        /// </summary>
        public int Page { get; set; }

        /// <summary>
        /// Toạ độ góc dưới trái, tính theo phần trăm kích thước trang
        /// </summary>
        public float PositionX { get; set; }

        public float PositionY { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        /// <summary>
        /// Góc quay theo bội số 90 độ (0 đến 3)
        /// </summary>
        public int Rotation { get; set; }

        public int SignatureType { get; set; }

        public bool SignWithDefaultPosition { get; set; }

        /// <summary>
        /// Trang và toạ độ dưới dạng "trang;x;y", như SignerStore lưu.
        /// </summary>
        public string Position
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture, "{0};{1};{2}", Page, PositionX, PositionY);
            }
            set
            {
                string[] parts = (value ?? "").Split(';');
                int page;
                float x, y;
                if (parts.Length == 3 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out page)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                {
                    Page = page;
                    PositionX = x;
                    PositionY = y;
                }
            }
        }

        /// <summary>
        /// Hình ảnh đọc từ ImagePath; null khi không có hoặc không đọc được.
        /// </summary>
        public Image SignatureImage
        {
            get
            {
                if (string.IsNullOrEmpty(ImagePath) || !File.Exists(ImagePath))
                {
                    return null;
                }
                try
                {
                    return Image.FromStream(new MemoryStream(File.ReadAllBytes(ImagePath)));
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
