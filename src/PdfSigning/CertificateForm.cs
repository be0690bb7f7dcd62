/*
 * Verifies the signatures of one signed file and shows the result as a status icon, a status label
 * and a tree. The constructor stores the file path and creates the settings object. The Shown
 * event then calls LoadTreeCert, which sets up a SignerCertificateFinder from those settings, runs
 * doVerifySignatures, sets the overall status from statusCode and adds one top-level tree node per
 * returned FileRecord, built from the keys in its Properties. Nodes whose Tag holds a
 * CertificateInfo open the standard certificate dialog when double-clicked.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Net;
using System.IO;
using CryptoLib02.Properties;

namespace PdfSigning
{
    internal class CertificateForm : Form
    {
        /// <summary>
        /// Set once in the constructor. It feeds both the window title and the
        /// SignerCertificateFinder built in LoadTreeCert.
        /// </summary>
        string m_strFilePath;
        /// <summary>
        /// Created once per form. LoadTreeCert reads the revocation, CRL and proxy values from it
        /// each time it runs.
        /// </summary>
        AppSettings m_configuration;

        public CertificateForm(String strFilePath)
        {
            // Must run first, because the lblName control assigned below is only created inside
            // InitializeComponent.
            InitializeComponent();
            m_strFilePath = strFilePath;
            Text = string.Format("Kiểm tra thông tin - {0}", Path.GetFileName(strFilePath));
            lblName.Text = string.Format("File chữ kí: {0}", strFilePath);
            m_configuration = new AppSettings();
        }

        /// <summary>
        /// Clears the tree first, so a repeated call rebuilds it rather than appending. Any
        /// exception not caught by the inner handlers ends the whole load with one message box, and
        /// nodes already added stay visible. The finally block restores the cursor on every exit,
        /// including the early return.
        /// </summary>
        private void LoadTreeCert()
        {
            tvPdf.Nodes.Clear();

            Cursor = Cursors.WaitCursor;
            
            try
            {
                // Processes pending window messages so the wait cursor and the form can repaint
                // before the blocking verification starts.
                Application.DoEvents();
                SignerCertificateFinder fileSignedPDF = new SignerCertificateFinder(m_strFilePath);
                // The extra CRL paths and the revocation flag are read from these settings as they
                // stand.
                fileSignedPDF.extraCrlPaths = m_configuration.ExtraCrlPaths;
                fileSignedPDF.checkRevocation = m_configuration.CheckRevocation;
                // WebRequest.DefaultWebProxy is process-wide, so the system-proxy and no-proxy
                // branches change it for every later request in the process. The custom-proxy
                // branch sets only the finder's proxy and leaves DefaultWebProxy as an earlier run
                // left it.
                if (m_configuration.UseProxy)
                {
                    if (m_configuration.UseSystemProxy)
                    {
                        System.Net.WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                    }
                    else
                    {
                        fileSignedPDF.proxy = m_configuration.Proxy;
                    }
                }
                else
                {
                    System.Net.WebRequest.DefaultWebProxy = null;
                }

                List<FileRecord> chainItems = fileSignedPDF.doVerifySignatures();
                // The order of tests matters. Zero is success. Only a status exactly equal to
                // Options.Read takes the early-return branch. A status that combines Read with
                // Write, for example, fails that equality test and is caught by the mask test
                // below. Anything else nonzero gets the format-error text.
                if (fileSignedPDF.statusCode == 0)
                {
                    picRevocationStatus.Image = CryptoLib02.Properties.Resources.ok16;
                    lblStatus.Text = "Chứng thư số hợp lệ";
                }
                else if (fileSignedPDF.statusCode == Options.Read)
                {
                    // Image index 2 is the "search.png" entry of imageList1.
                    tvPdf.Nodes.Add(new TreeNode("Chữ ký không bao phủ toàn bộ tài liệu", 2, 2));
                    picRevocationStatus.Image = CryptoLib02.Properties.Resources.ic_info;
                    lblStatus.Text = "Chữ ký không bao phủ toàn bộ tài liệu";
                    // Skips the per-record tree entirely, so only this single node is shown.
                    return;
                }
                else if ((fileSignedPDF.statusCode & (Options.Write |
                    Options.Create | 
                    Options.Delete |
                    Options.Append)) != 0)
                {
                    picRevocationStatus.Image = CryptoLib02.Properties.Resources.alert2;
                    lblStatus.Text = "Chứng thư số không hợp lệ";
                }
                else
                {
                    picRevocationStatus.Image = CryptoLib02.Properties.Resources.alert2;
                    lblStatus.Text = "Sai định dạng. Cần kiểm tra lại chứng thư số, file chữ kí";
                }

                // Each record gets a top-level node with these children in order: the
                // verification-sequence node, the signature-info node, the timestamp node unless
                // the record has an Options.Execute key, and the validation-ID node.
                foreach (FileRecord item in chainItems)
                {
                    Application.DoEvents();
                    TreeNode chainNode = new TreeNode();
                    TreeNode infoNode = null;
                    TreeNode extendNode = null;
                    string certificateText = string.Empty;
                    string stringValidTime = string.Empty;
                    CertificateInfo certificateInfo = null;
                    bool bRevokeInfors = false;
                    bool bClockVerificationInfor = false;

                    // A record with this key shows only its file name and the text stored under
                    // the key. None of the other child nodes are built for it.
                    if (item.Properties.ContainsKey(Options.Temporary))
                    {
                        chainNode.Text = item.FileName;
                        chainNode.ImageIndex = 0;
                        chainNode.SelectedImageIndex = 0;

                        infoNode = new TreeNode(item.Properties[Options.Temporary], 10, 10);
                        chainNode.Nodes.Add(infoNode);
                        tvPdf.Nodes.Add(chainNode);
                        continue;
                    }

                    // If the signer certificate cannot be loaded, certificateText stays empty and
                    // certificateInfo stays null. The node text then ends in "()", and the
                    // certificate node below gets no Tag.
                    try
                    {
                        certificateInfo = new CertificateInfo(item.SignerCertificate);
                        certificateText = certificateInfo.ToString();

                    }
                    catch
                    {
                        certificateText = "";
                    }

                    string nodeText = string.Format("{0} ({1})", item.FileName, certificateText);
                    chainNode.Text = nodeText;


                    infoNode = new TreeNode("Trình tự xác thực chữ ký", 10, 10);
                    // Three separate else-if chains follow. Each chain adds exactly one child to
                    // infoNode, so it always ends up with three children. The Write and Append
                    // hits set bRevokeInfors. The Replace and Archive hits, and every non-default
                    // hit of the third chain, set bClockVerificationInfor. An Encrypt hit sets
                    // neither flag.
                    if (item.Properties.ContainsKey(Options.Write))
                    {
                        extendNode = new TreeNode("Không hỗ trợ văn bản đã được mã hóa", 10, 10);
                        infoNode.Nodes.Add(extendNode);
                        bRevokeInfors = true;
                    }
                    else if (item.Properties.ContainsKey(Options.Encrypt))
                    {
                        // Index 3 is "certificateExpired.png". It survives the check below only
                        // when neither flag is set. Otherwise it is overwritten with index 0.
                        chainNode.ImageIndex = 3;
                        chainNode.SelectedImageIndex = 3;
                        extendNode = new TreeNode("Chữ ký không xác thực được", 10, 10);
                        infoNode.Nodes.Add(extendNode);
                    }
                    else
                    {
                        extendNode = new TreeNode("Chứng thư số hợp lệ", 10, 10);
                        infoNode.Nodes.Add(extendNode);
                    }

                    if (item.Properties.ContainsKey(Options.Append))
                    {
                        extendNode = new TreeNode("Không đủ thông tin xác thực chứng thư số: " + item.Properties[Options.Append], 10, 10);
                        infoNode.Nodes.Add(extendNode);
                        bRevokeInfors = true;
                    }
                    else if (item.Properties.ContainsKey(Options.Replace))
                    {
                        extendNode = new TreeNode("Chứng thư số hỏng: " + item.Properties[Options.Replace], 10, 10);
                        infoNode.Nodes.Add(extendNode);
                        bClockVerificationInfor = true;
                    }
                    else if (item.Properties.ContainsKey(Options.Archive))
                    {
                        extendNode = new TreeNode("Không đủ thông tin xác thực chứng thư số", 10, 10);
                        infoNode.Nodes.Add(extendNode);
                        bClockVerificationInfor = true;
                    }
                    else
                    {
                        extendNode = new TreeNode("Chứng thư số được tin cậy", 10, 10);
                        infoNode.Nodes.Add(extendNode);
                    }

                    if (item.Properties.ContainsKey(Options.Execute))
                    {
                        extendNode = new TreeNode("Chứng thư số chưa có hiệu lực", 10, 10);
                        infoNode.Nodes.Add(extendNode);
                        bClockVerificationInfor = true;
                    }
                    else if (item.Properties.ContainsKey(Options.Create))
                    {
                        extendNode = new TreeNode("Chứng thư số đã hết hạn", 10, 10);
                        infoNode.Nodes.Add(extendNode);
                        bClockVerificationInfor = true;
                    }
                    else if (item.Properties.ContainsKey(Options.Delete))
                    {
                        extendNode = new TreeNode("Chứng thư số bị thu hồi: " + item.Properties[Options.Delete], 10, 10);
                        infoNode.Nodes.Add(extendNode);
                        bClockVerificationInfor = true;
                    }
                    else if (item.Properties.ContainsKey(Options.Hidden))
                    {
                        extendNode = new TreeNode("Chứng thư số hỏng: " + item.Properties[Options.Hidden], 10, 10);
                        infoNode.Nodes.Add(extendNode);
                        bClockVerificationInfor = true;
                    }
                    else if (item.Properties.ContainsKey(Options.Compress))
                    {
                        extendNode = new TreeNode("Tổ chức cấp chứng thư số chưa được tin cậy", 10, 10);
                        infoNode.Nodes.Add(extendNode);
                        bClockVerificationInfor = true;
                    }
                    else
                    {
                        extendNode = new TreeNode("Chứng thư số còn hiệu lực", 10, 10);
                        infoNode.Nodes.Add(extendNode);
                    }

                    chainNode.Nodes.Add(infoNode);

                    // bRevokeInfors takes precedence. If a record has both Write and Execute keys,
                    // both flags are true and the revocation heading is used.
                    if (bRevokeInfors == false && bClockVerificationInfor == false)
                    {
                        if (chainNode.ImageIndex != 3)
                        {
                            // Index 1 is "certificateValided64.png", used only when no flag was
                            // raised and the Encrypt image was not set.
                            chainNode.ImageIndex = 1;
                            chainNode.SelectedImageIndex = 1;
                        }

                        infoNode.Text = "Tính xác thực và xác thực toàn vẹn văn bản";
                    }
                    else if (bRevokeInfors)
                    {
                        chainNode.ImageIndex = 0;
                        chainNode.SelectedImageIndex = 0;

                        infoNode.Text = "Tính xác thực thu hồi và xác thực toàn vẹn văn bản";
                    }
                    else
                    {
                        chainNode.ImageIndex = 0;
                        chainNode.SelectedImageIndex = 0;

                        infoNode.Text = "Tính xác thực hết hạn sử dụng và xác thực toàn vẹn văn bản";
                    }

                    infoNode = new TreeNode("Thông tin chữ ký", 10, 10);
                    DateTime signingDate;

                    // Document timestamps get a fixed sign-time text instead of a date read from
                    // SignDate.
                    if (!item.IsDocumentTimestamp)
                    {
                        //ngày kí
                        try
                        {
                            // DateTime.MinValue means "no date", so it shows as an empty time.
                            // Other dates are formatted day-first with a 24-hour clock.
                            if (item.SignDate != DateTime.MinValue)
                            {
                                signingDate = item.SignDate;
                                stringValidTime = signingDate.ToString("dd/MM/yyyy HH:mm:ss");
                            }
                            else
                            {
                                stringValidTime = "";
                            }
                            
                        }
                        catch (Exception)
                        {
                            stringValidTime = "";
                        }
                        
                        extendNode = new TreeNode(string.Format("Thời gian ký: {0}", stringValidTime), 10, 10);
                        infoNode.Nodes.Add(extendNode);
                    }
                    else
                    {
                        extendNode = new TreeNode("Thời gian ký: chữ ký có đóng dấu thời gian", 10, 10);
                        infoNode.Nodes.Add(extendNode);
                    }

                    extendNode = new TreeNode(String.Format("Chứng thư số [{0}]", certificateText), 10, 10);
                    // Only a node with a non-null Tag responds to double-click. An empty
                    // certificate text, whether from a failed load or from an empty ToString(),
                    // leaves the Tag null.
                    extendNode.Tag = certificateText.Equals("", StringComparison.InvariantCultureIgnoreCase) ? null : certificateInfo;
                    infoNode.Nodes.Add(extendNode);

                    chainNode.Nodes.Add(infoNode);

                    // The timestamp section is left out for records that carry the Options.Execute
                    // key.
                    if (!item.Properties.ContainsKey(Options.Execute))
                    {
                        infoNode = new TreeNode("Thông tin dấu thời gian", 10, 10);
                        try
                        {
                            if (item.TimestampDate != DateTime.MinValue)
                            {
                                signingDate = item.TimestampDate;
                                stringValidTime = signingDate.ToString("dd/MM/yyyy HH:mm:ss");
                            }
                            else
                            {
                                stringValidTime = "";
                            }
                        }
                        catch
                        {
                            stringValidTime = "";
                        }

                        extendNode = new TreeNode(string.Format("Thời gian đóng dấu: {0}", stringValidTime), 10, 10);
                        infoNode.Nodes.Add(extendNode);

                        // Document timestamps have no separate TSA certificate node, only the
                        // stamp time.
                        if (!item.IsDocumentTimestamp)
                        {
                            try
                            {
                                // This overwrites the per-iteration certificateInfo and
                                // certificateText. Both are declared inside the loop, so nothing
                                // carries over to the next record.
                                certificateInfo = new CertificateInfo(item.TsaCertificate);
                                certificateText = certificateInfo.ToString();
                            }
                            catch
                            {
                                certificateText = "";
                            }

                            extendNode = new TreeNode(string.Format("Chứng thư số dấu thời gian [{0}]", certificateText), 10, 10);
                            // This check matters more here than for the signer: if the timestamp
                            // certificate fails to load, certificateInfo still holds the
                            // signer's certificate. The empty text sets the Tag to null, so that
                            // stale object is never shown under the timestamp node.
                            extendNode.Tag = certificateText.Equals("", StringComparison.InvariantCultureIgnoreCase) ? null : certificateInfo;
                            infoNode.Nodes.Add(extendNode);
                        }

                        chainNode.Nodes.Add(infoNode);
                    }

                    try {
                        string validationIdFormat = "ID thẩm định: {0}";
                        // item.Length is shown as the ID and also stored in Tag as a boxed int.
                        int validationId = item.Length;
                        infoNode = new TreeNode(string.Format(validationIdFormat, validationId.ToString()), 10, 10);
                        infoNode.Tag = item.Length;
                        chainNode.Nodes.Add(infoNode); 
                    
                    }catch{}
                    tvPdf.Nodes.Add(chainNode);
                    // Called after each record, so the tree stays fully expanded as it grows.
                    tvPdf.ExpandAll();
                }
            }
            catch (Exception)
            {
                // Reached by failures from the finder or from tree building outside the inner try
                // blocks.
                MessageBox.Show("Chứng thư số có sai định dạng hoặc bị hỏng", "Kiểm tra thông tin", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Shown fires after the form is first displayed. The designer's loading image is therefore
        /// visible while the verification runs.
        /// </summary>
        private void CertificateForm_Shown(object sender, EventArgs e)
        {
            LoadTreeCert();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Nodes without a Tag are ignored. For a Tag that is not a CertificateInfo, such as the
        /// validation ID's int, the cast yields null, and the exception from reading Certificate is
        /// swallowed, so no dialog opens.
        /// </summary>
        private void tvPdf_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (null == e.Node.Tag)
                return;

            try
            {
                // Passing this.Handle makes the form the owner of the certificate dialog.
                X509Certificate2UI.DisplayCertificate((e.Node.Tag as CertificateInfo).Certificate, this.Handle);
            }
            catch { }
        }
        /// <summary>
        /// Disposing the components container also disposes imageList1, which was created with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out the controls and wires the handlers: the button's Click, the tree's
        /// NodeMouseDoubleClick and the form's Shown. The tree images and the form icon come from
        /// the form's resource file.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CertificateForm));
            this.panelFooter = new System.Windows.Forms.Panel();
            this.btnClose = new System.Windows.Forms.Button();
            this.lblStatus = new System.Windows.Forms.Label();
            this.lblName = new System.Windows.Forms.Label();
            this.gpSignatures = new System.Windows.Forms.GroupBox();
            this.picRevocationStatus = new System.Windows.Forms.PictureBox();
            this.gpTreeView = new System.Windows.Forms.GroupBox();
            this.tvPdf = new System.Windows.Forms.TreeView();

            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.panelFooter.SuspendLayout();
            this.gpSignatures.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picRevocationStatus)).BeginInit();
            this.gpTreeView.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelFooter
            // 
            this.panelFooter.Controls.Add(this.btnClose);
            this.panelFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelFooter.Location = new System.Drawing.Point(0, 374);
            this.panelFooter.Name = "panelFooter";
            this.panelFooter.Size = new System.Drawing.Size(570, 48);
            this.panelFooter.TabIndex = 8;
            // 
            // btnClose
            // 
            this.btnClose.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom;
            this.btnClose.Location = new System.Drawing.Point(255, 10);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(80, 26);
            this.btnClose.TabIndex = 2;
            this.btnClose.Text = "&Đóng";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);

            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(75, 24);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(117, 13);
            this.lblStatus.TabIndex = 0;
            this.lblStatus.Text = "Tình trạng chứng thư số";
            // 
            // lblName
            // 
            this.lblName.AutoEllipsis = true;
            this.lblName.Location = new System.Drawing.Point(75, 47);
            this.lblName.Name = "lblName";
            this.lblName.Size = new System.Drawing.Size(465, 13);
            this.lblName.TabIndex = 0;
            this.lblName.Text = "label2";
            // 
            // gpSignatures
            // 
            this.gpSignatures.Controls.Add(this.picRevocationStatus);
            this.gpSignatures.Controls.Add(this.lblName);
            this.gpSignatures.Controls.Add(this.lblStatus);
            this.gpSignatures.Location = new System.Drawing.Point(12, 6);
            this.gpSignatures.Name = "gpSignatures";
            this.gpSignatures.Size = new System.Drawing.Size(546, 83);
            this.gpSignatures.TabIndex = 5;
            this.gpSignatures.TabStop = false;
            this.gpSignatures.Text = "Chữ ký";
            // 
            // picRevocationStatus
            // 
            this.picRevocationStatus.Image = CryptoLib02.Properties.Resources.loading2;
            this.picRevocationStatus.Location = new System.Drawing.Point(13, 19);
            this.picRevocationStatus.Name = "picRevocationStatus";
            this.picRevocationStatus.Size = new System.Drawing.Size(45, 45);
            this.picRevocationStatus.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picRevocationStatus.TabIndex = 1;
            this.picRevocationStatus.TabStop = false;
            // 
            // gpTreeView
            // 
            this.gpTreeView.Controls.Add(this.tvPdf);
            this.gpTreeView.Location = new System.Drawing.Point(12, 95);
            this.gpTreeView.Name = "gpTreeView";
            this.gpTreeView.Size = new System.Drawing.Size(546, 273);
            this.gpTreeView.TabIndex = 9;
            this.gpTreeView.TabStop = false;
            this.gpTreeView.Text = "Nội dung";
            // 
            // tvPdf
            // 
            this.tvPdf.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tvPdf.ImageIndex = 0;
            this.tvPdf.ImageList = this.imageList1;
            this.tvPdf.Location = new System.Drawing.Point(3, 16);
            this.tvPdf.Name = "tvPdf";
            this.tvPdf.SelectedImageIndex = 0;
            this.tvPdf.Size = new System.Drawing.Size(540, 254);
            this.tvPdf.TabIndex = 0;
            this.tvPdf.NodeMouseDoubleClick += new TreeNodeMouseClickEventHandler(this.tvPdf_NodeMouseDoubleClick);
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "certificate64.png");
            this.imageList1.Images.SetKeyName(1, "certificateValided64.png");
            this.imageList1.Images.SetKeyName(2, "search.png");
            this.imageList1.Images.SetKeyName(3, "certificateExpired.png");
            // 
            // CertificateForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(570, 422);
            this.Controls.Add(this.gpTreeView);
            this.Controls.Add(this.panelFooter);
            this.Controls.Add(this.gpSignatures);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(586, 461);
            this.MinimizeBox = false;
            this.Name = "FCert";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Kiểm tra thông tin";
            this.TopMost = true;
            this.Shown += new System.EventHandler(this.CertificateForm_Shown);
            this.panelFooter.ResumeLayout(false);
            this.gpSignatures.ResumeLayout(false);
            this.gpSignatures.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picRevocationStatus)).EndInit();
            this.gpTreeView.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Passed to the ImageList constructor, so Dispose releases the image list through it.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel panelFooter;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Label lblName;
        private System.Windows.Forms.GroupBox gpSignatures;
        /// <summary>
        /// Starts with the designer's loading image. LoadTreeCert replaces it with the ok, info or
        /// alert image.
        /// </summary>
        private System.Windows.Forms.PictureBox picRevocationStatus;
        private System.Windows.Forms.GroupBox gpTreeView;
        private System.Windows.Forms.TreeView tvPdf;
        /// <summary>
        /// Holds the four keyed images behind node image indices 0 to 3.
        /// </summary>
        private ImageList imageList1;
    }
}
