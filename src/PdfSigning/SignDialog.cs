/*
 * Runs a batch-signing dialog in two phases. On first show it loads the saved signature
 * appearances and the current user's personal certificates that allow non-repudiation, then
 * selects the first certificate. Selecting a certificate starts a validation run on the shared
 * BackgroundWorker. If that first run passes and an appearance is selected, signing starts on its
 * own. Signing routes each file to PdfSigner2, DocumentSigner or TimestampSigner by extension and
 * reports each step back to the UI thread as an object array. Each run attaches its own three
 * worker handlers just before RunWorkerAsync and detaches them in its completion handler, so only
 * one handler set is attached at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using iTextSharp.text.pdf;
using CryptoLib02.Properties;

namespace PdfSigning {
	class SignDialog : Form {
		private string dialogTitle = StringTable.Get(38894);
		private Panel headerPanel;
		private System.ComponentModel.IContainer components;
		private Panel buttonPanel;
		private ProgressBar progressBar;
		private Panel summaryPanel;
		private Label summaryStatusCaptionLabel;
		private Label summaryDescriptionCaptionLabel;
		private Label summaryStatusLabel;
		private Label summaryDescriptionLabel;
		private Panel detailPanel;
		private Label detailStatusCaptionLabel;
		private Label detailCertificateCaptionLabel;
		private ListView fileListView;
		private ColumnHeader sourceFileColumn;
		private ColumnHeader signedFileColumn;
		private ColumnHeader infoColumn;
		private LinkLabel certificateLinkLabel;
		private Label detailDescriptionCaptionLabel;
		private Label detailDescriptionLabel;
		private Label detailStatusLabel;
		private Panel setupPanel;
		private Button signButton;
		private GroupBox certificateGroupBox;
		private ComboBox certificateComboBox;
		private PictureBox statusPictureBox;
		private GroupBox appearanceGroupBox;
		private Panel previewContainerPanel;
		private Panel previewPanel;
		private PictureBox previewPictureBox;
		private Label previewTextLabel;
		private ComboBox appearanceComboBox;
		private Label statusLabel;
		private ToolTip toolTip;
		/// <summary>
		/// One worker serves both validation and signing. Which handlers are attached decides what
		/// a run does, so a new run may start only after the previous completion handler has
		/// detached its set.
		/// </summary>
		private BackgroundWorker worker = new BackgroundWorker();
		/// <summary>
		/// Starts true and is cleared by the first validation completion or by opening the
		/// certificate drop-down, so at most one validation can start signing on its own.
		/// </summary>
		private bool autoSignPending = true;
		private Label toggleLabel;
		private Button logoButton;
		private Button closeButton;
		private Button toggleButton;
		/// <summary>
		/// Written only by ValidateWorker_ProgressChanged. SignButton_Click and
		/// ValidateWorker_RunWorkerCompleted read it to decide whether signing may start.
		/// </summary>
		private bool certificateValid;
		/// <summary>
		/// Computed once in the constructor. It decides whether a signature image is prepared and
		/// whether an appearance must be chosen before signing.
		/// </summary>
		private bool hasPdfFiles;
		private AppSettings settings;
		/// <summary>
		/// Stage codes carried as element 0 of the signing progress payload. SignWorker_DoWork as
		/// shown sends only StateFileStarted, StateFileCreated and StateFileFinished.
		/// </summary>
		private const int StateReset = 0;
		private const int StateStarted = 1;
		private const int StateFileStarted = 2;
		private const int StateFileCreated = 3;
		private const int StateFileFinished = 4;
		private const int StateFinished = 5;
		/// <summary>
		/// Both counters are reset at the start of each signing run and shown in the completion
		/// summary. A zero failedCount also sets the dialog result to OK.
		/// </summary>
		private int succeededCount;
		private int failedCount;
		private bool detailsShown;
		/// <summary>
		/// Holds temp paths created during signing. SignWorker_RunWorkerCompleted deletes them and
		/// ignores any errors.
		/// </summary>
		private List<string> tempFiles;
		private List<string> inputFiles;
		/// <summary>
		/// Stays null until a signing run starts, then gets a fresh list each run. Only outputs
		/// whose signing finished without an exception are added.
		/// </summary>
		private List<string> outputFiles;
		private CertificateInfo selectedCertificate;
		private AppearanceOption selectedAppearance;

		public SignDialog(List<string> files) {
			InitializeComponent();
			// All three content panels share one location, so switching views is only a matter of
			// toggling Visible.
			setupPanel.Location = detailPanel.Location = summaryPanel.Location;
			detailsShown = false;
			toggleLabel.Text = StringTable.Get(37851);
			toggleLabel.Visible = false;
			toggleButton.Visible = false;
			detailPanel.Visible = false;
			summaryPanel.Visible = false;
			setupPanel.Visible = true;
			signButton.Enabled = false;
			signButton.Text = StringTable.Get(37894);
			// The setup view uses the tall form size. StartSigning and ToggleButton_Click switch
			// between MinimumSize and MaximumSize.
			Size = MaximumSize;
			toolTip.SetToolTip(statusPictureBox, StringTable.Get(14633));
			toolTip.ToolTipIcon = ToolTipIcon.Warning;
			statusLabel.Text = StringTable.Get(38907);
			worker.WorkerReportsProgress = true;
			worker.WorkerSupportsCancellation = true;
			inputFiles = files;
			hasPdfFiles = false;
			// Stops at the first file whose lowercased extension equals the string that
			// SignWorker_DoWork also uses to route a file to PdfSigner2.
			foreach (string file in files) {
				if (Path.GetExtension(file).ToLower().Equals(StringTable.Get(37437))) {
					hasPdfFiles = true;
					break;
				}
			}
			settings = new AppSettings();
		}

		/// <summary>
		/// Danh sách tập tin cần ký
		/// </summary>
		public List<string> InputFiles {
			get { return inputFiles; }
			set { inputFiles = value; }
		}
		/// <summary>
		/// Kết quả ký
		/// </summary>
		public List<string> OutputFiles {
			get { return outputFiles; }
		}

		/// <summary>
		/// Lấy danh sách các chứng thư chữ ký số
		/// </summary>
		private void LoadCertificates() {
			// Clearing first lets CertificateComboBox_DropDown reload the list without adding
			// duplicates.
			certificateComboBox.Items.Clear();
			X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadOnly);
			X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();
			while (enumerator.MoveNext()) {
				CertificateInfo certificateInfo = new CertificateInfo(enumerator.Current);
				// Only certificates whose key usage includes NonRepudiation are offered. Any other
				// certificate never reaches the combo box.
				if ((certificateInfo.KeyUsages & X509KeyUsageFlags.NonRepudiation) != 0) {
					certificateComboBox.Items.Add(certificateInfo);
				}
			}
			store.Close();
		}

		/// <summary>
		/// Lấy danh sách mẫu chữ ký hiển thị
		/// </summary>
		private void LoadAppearances() {
			appearanceComboBox.Items.Clear();
			foreach (AppearanceOption appearance in settings.Certificates) {
				appearanceComboBox.Items.Add(appearance);
			}
			// DefaultIndex is applied only when it lies in 0..Count-1. With 3 items, an index of 3
			// or -1 leaves nothing selected. Setting SelectedIndex raises
			// AppearanceComboBox_SelectedIndexChanged, which fills selectedAppearance.
			if (appearanceComboBox.Items.Count > 0) {
				// Chọn chữ ký số
				if (settings.Certificates.DefaultIndex > -1) {
					if (settings.Certificates.DefaultIndex < appearanceComboBox.Items.Count) {
						appearanceComboBox.SelectedIndex = settings.Certificates.DefaultIndex;
					}
				}
			}
		}
		private Label titleLabel;
		private Label countLabel;
		// Kiểm tra chứng thư số đã chọn
		private void ValidateWorker_DoWork(object sender, DoWorkEventArgs e) {
			// Kiểm tra có bị Cancel?
			if (worker.CancellationPending) {
				e.Cancel = true;
				// Progress 0 is ignored by ValidateWorker_ProgressChanged, so a cancelled run
				// leaves the status display unchanged.
				worker.ReportProgress(0, StringTable.Get(13306));
				return;
			}
			try {
				// Lỗi không tìm thấy chứng thư
				if (selectedCertificate == null) {
					throw new Exception(StringTable.Get(13371));
				}
				CertificateValidator validator = new CertificateValidator(selectedCertificate.Certificate, DateTime.Now, true, false, null);
				validator.CheckRevocation = settings.CheckRevocation;
				validator.UseOcsp = settings.UseOcsp;
				validator.ExtraCrlPaths = settings.ExtraCrlPaths;
				// With the system proxy, the default network credentials are filled in when it has
				// none, and it becomes WebRequest.DefaultWebProxy for the whole process. Otherwise
				// the configured proxy is set on the validator only.
				if (settings.UseProxy) {
					if (settings.UseSystemProxy) {
						IWebProxy systemProxy = System.Net.WebRequest.GetSystemWebProxy();
						if (systemProxy.Credentials == null) {
							systemProxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
						}
						System.Net.WebRequest.DefaultWebProxy = systemProxy;
					}
					else {
						validator.Proxy = settings.Proxy;
					}
				}
				// RevocationNotChecked passes with a message that is shown after the status text.
				// Each other listed code becomes an exception whose message is shown. Any unlisted
				// code counts as a plain pass.
				switch (validator.Validate()) {
					case CertificateValidator.CertificateRevoked:
						throw new Exception(StringTable.Get(13434));
					case CertificateValidator.StatusExpired:
						throw new Exception(StringTable.Get(13487));
					case CertificateValidator.StatusNotYetValid:
						throw new Exception(StringTable.Get(13550));
					case CertificateValidator.CrlDownloadFailed:
						throw new Exception(StringTable.Get(13609));
					case CertificateValidator.IntermediateRevoked:
						throw new Exception(StringTable.Get(13686));
					case CertificateValidator.ChainBuildFailed:
						throw new Exception(StringTable.Get(13745));
					case CertificateValidator.CrlNotValid:
						throw new Exception(StringTable.Get(13812));
					case CertificateValidator.NoCrlUrl:
						throw new Exception(StringTable.Get(13887));
					case CertificateValidator.OcspStatusUnknown:
						throw new Exception(StringTable.Get(14021));
					case CertificateValidator.RootNotTrusted:
						throw new Exception(StringTable.Get(14092));
					case CertificateValidator.RevocationNotChecked:
						worker.ReportProgress(100, StringTable.Get(14145));
						return;
					default:
						worker.ReportProgress(100);
						return;
				}
			}
			catch (Exception ex) {
				// Both the thrown status exceptions and any exception from the validator itself
				// arrive here and are passed to the UI as the payload.
				worker.ReportProgress(100, ex);
			}
		}
		// Thông báo trạng thái
		// -Completed
		// -Failed
		// -Message
		private void ValidateWorker_ProgressChanged(object sender, ProgressChangedEventArgs e) {
			// Only 100 percent reports change the UI. For a string payload the status text becomes
			// the fixed prefix followed by that string. For an Exception it becomes the same
			// prefix followed by its Message, and the sign button is disabled.
			if (e.ProgressPercentage == 100) {
				if (e.UserState == null) {
					toolTip.SetToolTip(statusPictureBox, StringTable.Get(14232));
					toolTip.ToolTipIcon = ToolTipIcon.Info;
					signButton.Enabled = true;
					statusLabel.Text = StringTable.Get(37244);
					statusPictureBox.Image = Resources.ok16;
					certificateValid = true;
				}
				else if (e.UserState is string) {
					toolTip.SetToolTip(statusPictureBox, (string)e.UserState);
					toolTip.ToolTipIcon = ToolTipIcon.Info;
					signButton.Enabled = true;
					statusLabel.Text = StringTable.Get(37285) + (string)e.UserState;
					statusPictureBox.Image = Resources.ok16;
					certificateValid = true;
				}
				else if (e.UserState is Exception) {
					Exception ex = e.UserState as Exception;
					toolTip.SetToolTip(statusPictureBox, ex.Message);
					toolTip.ToolTipIcon = ToolTipIcon.Warning;
					signButton.Enabled = false;
					statusLabel.Text = StringTable.Get(37285) + ex.Message;
					toolTip.SetToolTip(statusLabel, ex.Message);
					toolTip.ToolTipIcon = ToolTipIcon.Warning;
					statusPictureBox.Image = Resources.alert2;
					certificateValid = false;
				}
			}
		}
		// Sau khi kiểm tra xong, tự động ký nếu chứng thư hợp lệ
		private void ValidateWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
			// Handlers are removed before StartSigning may run, so the signing run attaches to a
			// worker that carries no validation handlers.
			certificateComboBox.Enabled = true;
			worker.DoWork -= ValidateWorker_DoWork;
			worker.ProgressChanged -= ValidateWorker_ProgressChanged;
			worker.RunWorkerCompleted -= ValidateWorker_RunWorkerCompleted;
			// Signing starts on its own only when validation passed, an appearance is selected and
			// autoSignPending is still true.
			if (certificateValid) {
				if (appearanceComboBox.SelectedItem != null && autoSignPending) {
					StartSigning();
				}
			}
			// Cleared whatever the outcome, so later certificate changes only validate and never
			// sign on their own.
			autoSignPending = false;
		}
		/// <summary>
		/// Bắt đầu kiểm tra chứng thư đã chọn.
		/// </summary>
		private void StartValidation() {
			// A selection made while the worker is busy starts no new validation.
			if (worker.IsBusy) {
				return;
			}
			Application.DoEvents();
			worker.DoWork += ValidateWorker_DoWork;
			worker.ProgressChanged += ValidateWorker_ProgressChanged;
			worker.RunWorkerCompleted += ValidateWorker_RunWorkerCompleted;
			worker.RunWorkerAsync();
			statusPictureBox.Image = Resources.loading2;
			statusLabel.Text = StringTable.Get(37314);
			signButton.Enabled = false;
			// The certificate box stays disabled until ValidateWorker_RunWorkerCompleted enables
			// it again.
			certificateComboBox.Enabled = false;
		}
		// Cập nhật lại thông tin vùng hình ảnh chữ ký với ảnh được chọn
		private void UpdatePreview(CertificateInfo certificate, AppearanceOption option) {
			// A null option is replaced with a placeholder AppearanceOption, so the preview always
			// has a mode to lay out.
			AppearanceOption appearance = option;
			if (appearance == null) {
				appearance = new AppearanceOption(StringTable.Get(14273), null);
			}
			// DisplayMode 0 fills the panel with text and 1 fills it with the image. Mode 2 puts
			// the image in the left 118 px and the text from x = 120, both placed by hand. Any
			// other value keeps the previous layout.
			if (appearance.DisplayMode == 0) {
				// Chữ ký
				previewTextLabel.Visible = true;
				previewTextLabel.Dock = DockStyle.Fill;
				previewPictureBox.Visible = false;
			}
			else if (appearance.DisplayMode == 1) {
				// Ảnh logo
				previewTextLabel.Visible = false;
				previewPictureBox.Visible = true;
				previewPictureBox.Dock = DockStyle.Fill;
			}
			else if (appearance.DisplayMode == 2) {
				// Ảnh và chữ
				previewTextLabel.Visible = true;
				previewTextLabel.Dock = DockStyle.None;
				previewTextLabel.Location = new Point(120, 3);
				previewTextLabel.Size = new Size(130, 98);
				previewPictureBox.Visible = true;
				previewPictureBox.Dock = DockStyle.None;
				previewPictureBox.Location = new Point(1, 2);
				previewPictureBox.Size = new Size(118, 100);
			}
			// Nội dung chữ ký dạng văn bản
			if (appearance.DisplayMode != 1) {
				StringBuilder stringBuilder = new StringBuilder();
				string signerName;
				string emailAddress;
				string identifier;
				string serialNumber;
				// With no certificate selected, placeholder strings stand in for every field. The
				// last field then takes the appearance's ExtraText.
				if (certificate == null) {
					signerName = StringTable.Get(14288);
					emailAddress = StringTable.Get(14327);
					identifier = StringTable.Get(14366);
					serialNumber = StringTable.Get(14413);
				}
				else {
					signerName = certificate.DisplayName;
					emailAddress = certificate.EmailAddress;
					// With an organizational unit, the identifier is unit, separator,
					// organization. Without one it is the organization alone.
					identifier = string.IsNullOrEmpty(certificate.OrganizationalUnit) ? certificate.Organization : certificate.OrganizationalUnit + StringTable.Get(14454) + certificate.Organization;
					serialNumber = appearance.ExtraText;
				}
				// ShowSignerName picks between labelled lines, each with a caption, and bare
				// values. In both branches the signer name comes first. The e-mail appears only
				// when ShowSubjectDetails is set and the address is non-empty.
				if (appearance.ShowSignerName) {
					stringBuilder.Append(StringTable.Get(14459) + signerName);
					if (appearance.ShowSubjectDetails) {
						if (!String.IsNullOrEmpty(emailAddress)) {
							// Xuống hàng
							stringBuilder.Append(Environment.NewLine);
							stringBuilder.Append(StringTable.Get(14480));
							stringBuilder.Append(emailAddress);
						}
					}
					if (appearance.ShowIdentifier) {
						// Xuống hàng
						stringBuilder.Append(Environment.NewLine);
						stringBuilder.Append(StringTable.Get(14495));
						stringBuilder.Append(identifier);
					}
					if (appearance.ShowExtraText) {
						// Xuống hàng
						stringBuilder.Append(Environment.NewLine);
						stringBuilder.Append(StringTable.Get(14514));
						stringBuilder.Append(serialNumber);
					}
					if (appearance.ShowSigningDate) {
						// Xuống hàng
						stringBuilder.Append(Environment.NewLine);
						stringBuilder.Append(StringTable.Get(14533));
						stringBuilder.Append(DateTime.Now.ToString(StringTable.Get(14562), CultureInfo.CreateSpecificCulture(StringTable.Get(14609))));
					}
				}
				else {
					stringBuilder.Append(signerName);
					if (appearance.ShowSubjectDetails) {
						if (!String.IsNullOrEmpty(emailAddress)) {
							// Xuống hàng
							stringBuilder.Append(Environment.NewLine);
							stringBuilder.Append(emailAddress);
						}
					}
					if (appearance.ShowIdentifier) {
						// Xuống hàng
						stringBuilder.Append(Environment.NewLine);
						stringBuilder.Append(identifier);
					}
					if (appearance.ShowExtraText) {
						// Xuống hàng
						stringBuilder.Append(Environment.NewLine);
						stringBuilder.Append(serialNumber);
					}
					if (appearance.ShowSigningDate) {
						// Xuống hàng
						stringBuilder.Append(Environment.NewLine);
						stringBuilder.Append(DateTime.Now.ToString(StringTable.Get(14562), CultureInfo.CreateSpecificCulture(StringTable.Get(14609))));
					}
				}
				// Grows a bold pixel font from 7 while the text, wrapped in a square whose side is
				// the smaller of height and width/2, measures no taller than the label. The loop
				// stops at the first size that does not fit, or at 31. For example, if 7 to 12 fit
				// and 13 does not, fontSize ends at 13 and the label gets a 14 px regular font.
				float fontSize = 7;
				while (true) {
					int size = previewTextLabel.Width / 2 > previewTextLabel.Height ? previewTextLabel.Height : previewTextLabel.Width / 2;
					using (Font measureFont = new Font(StringTable.Get(14620), fontSize, FontStyle.Bold, GraphicsUnit.Pixel)) {
						if (TextRenderer.MeasureText(stringBuilder.ToString(), measureFont, new Size(size, size - 10), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height <= previewTextLabel.Height && fontSize <= 30) {
							fontSize++;
							continue;
						}
					}
					break;
				}
				previewTextLabel.Font = new Font(StringTable.Get(14620), fontSize + 1, FontStyle.Regular, GraphicsUnit.Pixel);
				previewTextLabel.Text = stringBuilder.ToString();
			}
			// The image is replaced only for modes with a picture and a non-empty ImagePath. The
			// old image is disposed first, and any exception is swallowed, leaving the picture box
			// as it was at that point.
			if (appearance.DisplayMode != 0) {
				if (!String.IsNullOrEmpty(appearance.ImagePath)) {
					try {
						previewPictureBox.Image.Dispose();
						previewPictureBox.Image = appearance.SignatureImage;
					}
					catch {
					}
				}
			}
		}
		//Tạo tên file mới cho file đã ký số
		string CreateOutputPath(string path) {
			// The output name is built from directory, base name, counter and extension, starting
			// at 1 and counting up past every path that exists. If the paths for counters 1 and 2
			// exist, counter 3 is returned.
			int index = 1;
			string directory = Path.GetDirectoryName(path);
			string extension = Path.GetExtension(path);
			string fileName = Path.GetFileNameWithoutExtension(path);
			// An extension is kept only when its lowercased form plus the suffix is listed in
			// SupportedExtensions. Any other extension is replaced by one fixed extension.
			if (!ErrorLogger.SupportedExtensions.Contains(extension.ToLower() + StringTable.Get(7973))) {
				extension = StringTable.Get(25300);
			}
			string outputPath = string.Format(StringTable.Get(25309), directory, fileName, index.ToString(), extension);
			while (File.Exists(outputPath)) {
				index++;
				outputPath = string.Format(StringTable.Get(25309), directory, fileName, index.ToString(), extension);
			}
			return outputPath;
		}
		// Ký từng tập tin trong danh sách
		private void SignWorker_DoWork(object sender, DoWorkEventArgs e) {
			// Runs on the worker thread. Counters and lists are rebuilt each run, so they reflect
			// only the latest batch.
			succeededCount = 0;
			failedCount = 0;
			outputFiles = new List<string>();
			tempFiles = new List<string>();
			// Tạo ảnh chữ ký cho tập tin PDF nếu có chỉ định
			string imagePath = null;
			Bitmap signatureImage = null;
			PdfSignatureAppearance.RenderingMode renderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
			string signerInfo = "";
			string location = StringTable.Get(37386);
			string contact = StringTable.Get(37386);
			if (hasPdfFiles) {
				// The temp file is registered before use so that completion deletes it even if a
				// later step fails.
				imagePath = Path.GetTempFileName();
				tempFiles.Add(imagePath);
				Bitmap sourceImage = null;
				try {
					// If copying the appearance image throws, the built-in background image is
					// used instead.
					sourceImage = new Bitmap(selectedAppearance.SignatureImage);
				}
				catch {
					sourceImage = Resources.sigbg;
				}
				sourceImage.Save(imagePath);
				sourceImage.Dispose();
				// The saved copy is reloaded from disk and then shared by every PDF in the batch.
				signatureImage = (Bitmap)Image.FromFile(imagePath);
				renderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
				// DisplayMode maps as 0 to DESCRIPTION and 1 to GRAPHIC. Any other value gives
				// GRAPHIC_AND_DESCRIPTION.
				if (selectedAppearance.DisplayMode == 0) {
					renderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;
				}
				else if (selectedAppearance.DisplayMode == 1) {
					renderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC;
				}
				else {
					renderingMode = PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
				}
				signerInfo = string.Format(StringTable.Get(14937), selectedCertificate.DisplayName);
			}
			System.Net.WebProxy proxy = null;
			try {
				// When UseSystemProxy is set, the system proxy becomes the process-wide default and
				// no explicit proxy is passed. Errors reading the proxy are ignored.
				if (!settings.UseSystemProxy) {
					proxy = settings.Proxy;
				}
				else {
					System.Net.WebRequest.DefaultWebProxy = System.Net.WebRequest.GetSystemWebProxy();
				}
			}
			catch {
			}
			// Thực hiện ký
			foreach (string file in inputFiles) {
				string extension = Path.GetExtension(file);
				// Each file sends FileStarted, then FileCreated, then exactly one FileFinished,
				// whether it succeeds or fails. The UI relies on that order to update the row it
				// just added.
				worker.ReportProgress(0, new object[] { StateFileStarted, file });
				try {
					string outputPath = CreateOutputPath(file);
					worker.ReportProgress(0, new object[] { StateFileCreated, outputPath });
					if (extension.ToLower().Equals(StringTable.Get(37437))) {
						// The timestamp URL is set only when timestamps are enabled. The proxy is
						// set only when UseProxy is on, and it is null when the system proxy is in
						// use.
						PdfSigner2 pdfSigner = new PdfSigner2(file, outputPath, selectedCertificate.Certificate);
						pdfSigner.Reason = signerInfo;
						pdfSigner.Location = location;
						pdfSigner.Contact = contact;
						pdfSigner.SignatureImage = signatureImage;
						pdfSigner.SignatureRenderingMode = renderingMode;
						pdfSigner.ShowSignerName = selectedAppearance.ShowSignerName;
						pdfSigner.ShowSubjectDetails = selectedAppearance.ShowSubjectDetails;
						pdfSigner.ShowIdentifier = selectedAppearance.ShowIdentifier;
						pdfSigner.ShowSigningDate = selectedAppearance.ShowSigningDate;
						if (settings.EnableTimestamp) {
							pdfSigner.TimestampUrl = settings.TimestampUrl;
						}
						if (settings.UseProxy) {
							pdfSigner.Proxy = proxy;
						}
						pdfSigner.Sign(selectedAppearance.Page, selectedAppearance.PositionX, selectedAppearance.PositionY, selectedAppearance.Width, selectedAppearance.Height, selectedAppearance.Rotation);
					}
					else if (ErrorLogger.SupportedExtensions.Contains(extension.ToLower() + StringTable.Get(7973))) {
						// Files of a supported extension are copied over any existing output, then
						// signed in place.
						File.Copy(file, outputPath, true);
						DocumentSigner documentSigner = new DocumentSigner(outputPath, selectedCertificate.Certificate);
						documentSigner.Sign();
					}
					else {
						// Every other extension goes to TimestampSigner, which reads the source
						// and writes the output.
						TimestampSigner timestampSigner = new TimestampSigner(file, outputPath, selectedCertificate.Certificate);
						if (settings.UseProxy) {
							if (!settings.UseSystemProxy) {
								timestampSigner.Proxy = settings.Proxy;
							}
							// Sử dụng proxy mặc định của hệ thống
						}
						if (settings.EnableTimestamp) {
							timestampSigner.TimestampUrl = settings.TimestampUrl;
						}
						timestampSigner.Sign();
					}
					// Ký thành công
					succeededCount++;
					outputFiles.Add(outputPath);
					worker.ReportProgress(0, new object[] { StateFileFinished, StringTable.Get(25027) });
				}
				catch (Exception ex) {
					// Ký thất bại
					failedCount++;
					worker.ReportProgress(0, new object[] { StateFileFinished, ex.Message });
				}
				Thread.Sleep(100);
			}
			// The image is released so that completion can delete its temp file.
			if (signatureImage != null) {
				signatureImage.Dispose();
			}
		}
		// Thông báo chu trình ký từng file
		private void SignWorker_ProgressChanged(object sender, ProgressChangedEventArgs e) {
			// The payload is an object array holding the stage code and text. Every stage writes
			// the same text to both summary and detail labels, so either view is current when
			// toggled.
			if (e.UserState == null) return;
			object[] state = (object[])e.UserState;
			int stage = (int)state[0];
			string text = (string)state[1];
			switch (stage) {
				case StateReset:
					summaryStatusCaptionLabel.Text = detailStatusCaptionLabel.Text = StringTable.Get(37446);
					summaryDescriptionCaptionLabel.Text = detailDescriptionCaptionLabel.Text = StringTable.Get(37469);
					summaryStatusLabel.Text = detailStatusLabel.Text = StringTable.Get(37492);
					summaryDescriptionLabel.Text = detailDescriptionLabel.Text = text;
					break;
				case StateStarted:
					summaryStatusLabel.Text = detailStatusLabel.Text = StringTable.Get(37541);
					summaryDescriptionLabel.Text = detailDescriptionLabel.Text = text;
					countLabel.Text = string.Format(StringTable.Get(37580), inputFiles.Count);
					break;
				case StateFileStarted:
					summaryStatusCaptionLabel.Text = detailStatusCaptionLabel.Text = StringTable.Get(37595);
					summaryDescriptionCaptionLabel.Text = detailDescriptionCaptionLabel.Text = StringTable.Get(37612);
					summaryStatusLabel.Text = detailStatusLabel.Text = text;
					summaryDescriptionLabel.Text = detailDescriptionLabel.Text = StringTable.Get(37629);
					// Adds a row with the source path, an empty output cell and a placeholder
					// result. The next two stages fill the last row, which holds only because
					// files are processed one at a time.
					ListViewItem item = new ListViewItem(new string[] { text, String.Empty, StringTable.Get(37636) });
					fileListView.Items.Add(item);
					break;
				case StateFileCreated:
					summaryStatusCaptionLabel.Text = detailStatusCaptionLabel.Text = StringTable.Get(37595);
					summaryDescriptionCaptionLabel.Text = detailDescriptionCaptionLabel.Text = StringTable.Get(37612);
					summaryDescriptionLabel.Text = detailDescriptionLabel.Text = text;
					fileListView.Items[(fileListView.Items.Count - 1)].SubItems[1].Text = text;
					break;
				case StateFileFinished:
					// Appends a separator and the result to the current description. With 3 files,
					// after the second finishes, the count shows 2 and 3 and the progress bar
					// reaches 2 of 3.
					summaryDescriptionLabel.Text = detailDescriptionLabel.Text = summaryDescriptionLabel.Text + StringTable.Get(37659) + text;
					fileListView.Items[(fileListView.Items.Count - 1)].SubItems[2].Text = text;
					countLabel.Text = string.Format(StringTable.Get(37666), fileListView.Items.Count, inputFiles.Count);
					progressBar.PerformStep();
					break;
				case StateFinished:
					summaryStatusCaptionLabel.Text = detailStatusCaptionLabel.Text = StringTable.Get(37446);
					summaryDescriptionCaptionLabel.Text = detailDescriptionCaptionLabel.Text = StringTable.Get(37469);
					summaryStatusLabel.Text = detailStatusLabel.Text = StringTable.Get(37685);
					summaryDescriptionLabel.Text = detailDescriptionLabel.Text = text;
					break;
			}
		}
		// Sau khi ký số xong, đưa ra thông báo
		private void SignWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
			// Detaching here lets a later run attach its own handlers without these firing too.
			worker.DoWork -= SignWorker_DoWork;
			worker.ProgressChanged -= SignWorker_ProgressChanged;
			worker.RunWorkerCompleted -= SignWorker_RunWorkerCompleted;
			summaryStatusCaptionLabel.Text = detailStatusCaptionLabel.Text = StringTable.Get(37446);
			summaryDescriptionCaptionLabel.Text = detailDescriptionCaptionLabel.Text = StringTable.Get(37469);
			summaryStatusLabel.Text = detailStatusLabel.Text = StringTable.Get(37685);
			summaryDescriptionLabel.Text = detailDescriptionLabel.Text = String.Format(StringTable.Get(37718), succeededCount.ToString(), failedCount.ToString());
			// By now the button shows the finish text set in StartSigning, so clicking it takes
			// the finish branch of SignButton_Click.
			signButton.Enabled = true;
			if (tempFiles != null) {
				foreach (string path in tempFiles) {
					// Xóa file dạng file ảnh tạm
					try {
						File.Delete(path);
					}
					catch {
					}
				}
			}
			// Setting DialogResult closes a modal form, so the dialog stays open whenever any file
			// failed.
			if (failedCount == 0) {
				DialogResult = DialogResult.OK;
			}
		}
		// Thực thi chu trình ký
		private void StartSigning() {
			// Switches to the compact summary view and turns the sign button into the finish
			// button until the run completes.
			summaryPanel.Visible = true;
			detailPanel.Visible = false;
			setupPanel.Visible = false;
			toggleLabel.Text = StringTable.Get(37793);
			toggleLabel.Visible = true;
			toggleButton.Visible = true;
			Size = MinimumSize;
			detailsShown = false;
			signButton.Text = StringTable.Get(37830);
			signButton.Enabled = false;
			certificateLinkLabel.Text = selectedCertificate.ToString();
			countLabel.Text = string.Format(StringTable.Get(37580), inputFiles.Count);
			// One step per input file, so the bar is full when every file has reported
			// FileFinished.
			progressBar.Maximum = inputFiles.Count;
			progressBar.Minimum = 0;
			progressBar.Step = 1;
			progressBar.Value = 0;
			if (worker.IsBusy) {
				worker.CancelAsync();
			}
			while (worker.CancellationPending) {
				Application.DoEvents();
			}
			Application.DoEvents();
			// When called from ValidateWorker_RunWorkerCompleted, that handler has already
			// detached its own set, so only the signing handlers are attached for this run.
			worker.DoWork += SignWorker_DoWork;
			worker.ProgressChanged += SignWorker_ProgressChanged;
			worker.RunWorkerCompleted += SignWorker_RunWorkerCompleted;
			worker.RunWorkerAsync();
		}
		private void CertificateComboBox_SelectedIndexChanged(object sender, EventArgs e) {
			// A null selection, as can happen while the list is reloaded, neither validates nor
			// updates the preview.
			if (certificateComboBox.SelectedItem == null) return;
			selectedCertificate = certificateComboBox.SelectedItem as CertificateInfo;
			statusPictureBox.Image = Resources.loading2;
			StartValidation();
			AppearanceOption appearance = new AppearanceOption(StringTable.Get(14273), null);
			try {
				// An as-cast gives null when nothing is selected, and UpdatePreview then falls
				// back to its placeholder appearance. selectedAppearance itself is set only by the
				// appearance handler.
				appearance = appearanceComboBox.SelectedItem as AppearanceOption;
			}
			catch {
			}
			UpdatePreview(selectedCertificate, appearance);
		}
		private void AppearanceComboBox_SelectedIndexChanged(object sender, EventArgs e) {
			// Only AppearanceOption items change selectedAppearance, so a non-matching selection
			// keeps the previous choice.
			if (appearanceComboBox.SelectedItem is AppearanceOption) {
				selectedAppearance = appearanceComboBox.SelectedItem as AppearanceOption;
				UpdatePreview(selectedCertificate, selectedAppearance);
			}
		}
		private void ToggleButton_Click(object sender, EventArgs e) {
			// Summary view uses MinimumSize and detail view uses MaximumSize.
			if (detailsShown) {
				detailsShown = false;
				toggleLabel.Text = StringTable.Get(37793);
				detailPanel.Visible = false;
				summaryPanel.Visible = true;
				Size = MinimumSize;
			}
			else {
				detailsShown = true;
				toggleLabel.Text = StringTable.Get(37851);
				detailPanel.Visible = true;
				summaryPanel.Visible = false;
				Size = MaximumSize;
			}
		}
		private void CloseButton_Click(object sender, EventArgs e) {
			Close();
		}
		private void SignDialog_Shown(object sender, EventArgs e) {
			// Appearances load first so a default appearance is already selected when selecting
			// the first certificate starts validation. Auto-signing needs that selection.
			LoadAppearances();
			LoadCertificates();
			if (certificateComboBox.Items.Count > 0) {
				certificateComboBox.SelectedIndex = 0;
			}
			// Setting TopMost on and then off raises the window without leaving it above other
			// windows.
			TopMost = true;
			TopMost = false;
		}
		// Thay đổi logo
		private void LogoButton_Click(object sender, EventArgs e) {
			// The dialog result is not read, and the appearance list is not reloaded here.
			SignatureForm2 form = new SignatureForm2();
			form.ShowDialog();
		}
		/// <summary>
		/// The button text decides the action: the sign text starts signing after checks, and the
		/// finish text closes with OK.
		/// </summary>
		private void SignButton_Click(object sender, EventArgs e) {
			// Nếu là Ký
			if (signButton.Text == StringTable.Get(37894)) {
				// Chưa chọn chứng thư hoặc chứng thư chưa hợp lệ
				if (certificateComboBox.SelectedItem == null || !certificateValid) {
					MessageBox.Show(StringTable.Get(37907), dialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
				// Chọn chữ ký số
				if (hasPdfFiles) {
					if (appearanceComboBox.SelectedItem == null) {
						MessageBox.Show(StringTable.Get(37966), dialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return;
					}
				}
				StartSigning();
			}
			// Nếu là hoàn thành
			else if (signButton.Text == StringTable.Get(37830)) {
				DialogResult = DialogResult.OK;
			}
		}
		private void CertificateComboBox_DropDown(object sender, EventArgs e) {
			// Opening the list counts as user interaction, so no later validation starts signing
			// on its own.
			autoSignPending = false;
			LoadCertificates();
		}
		protected override void Dispose(bool disposing) {
			// The components container owns the tooltip, so disposing it releases the tooltip with
			// the form.
			if (disposing && components != null) components.Dispose();
			base.Dispose(disposing);
		}
		/// <summary>
		/// Builds the control tree and event wiring. MaximumSize 586×461 and MinimumSize 586×265
		/// are the two sizes the form switches between. The three content panels all sit at (0,
		/// 64), and Shown is wired to SignDialog_Shown.
		/// </summary>
		private void InitializeComponent() {
			components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SignDialog));
			this.headerPanel = new System.Windows.Forms.Panel();
			this.countLabel = new System.Windows.Forms.Label();
			this.titleLabel = new System.Windows.Forms.Label();
			this.buttonPanel = new System.Windows.Forms.Panel();
			this.toggleLabel = new System.Windows.Forms.Label();
			this.logoButton = new System.Windows.Forms.Button();
			this.signButton = new System.Windows.Forms.Button();
			this.closeButton = new System.Windows.Forms.Button();
			this.toggleButton = new System.Windows.Forms.Button();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.summaryPanel = new System.Windows.Forms.Panel();
			this.summaryDescriptionLabel = new System.Windows.Forms.Label();
			this.summaryStatusLabel = new System.Windows.Forms.Label();
			this.summaryDescriptionCaptionLabel = new System.Windows.Forms.Label();
			this.summaryStatusCaptionLabel = new System.Windows.Forms.Label();
			this.detailPanel = new System.Windows.Forms.Panel();
			this.detailDescriptionLabel = new System.Windows.Forms.Label();
			this.detailStatusLabel = new System.Windows.Forms.Label();
			this.certificateLinkLabel = new System.Windows.Forms.LinkLabel();
			this.fileListView = new System.Windows.Forms.ListView();
			this.sourceFileColumn = new System.Windows.Forms.ColumnHeader();
			this.signedFileColumn = new System.Windows.Forms.ColumnHeader();
			this.infoColumn = new System.Windows.Forms.ColumnHeader();
			this.detailDescriptionCaptionLabel = new System.Windows.Forms.Label();
			this.detailStatusCaptionLabel = new System.Windows.Forms.Label();
			this.detailCertificateCaptionLabel = new System.Windows.Forms.Label();
			this.setupPanel = new System.Windows.Forms.Panel();
			this.appearanceGroupBox = new System.Windows.Forms.GroupBox();
			this.previewContainerPanel = new System.Windows.Forms.Panel();
			this.previewPanel = new System.Windows.Forms.Panel();
			this.previewPictureBox = new System.Windows.Forms.PictureBox();
			this.previewTextLabel = new System.Windows.Forms.Label();
			this.appearanceComboBox = new System.Windows.Forms.ComboBox();
			this.certificateGroupBox = new System.Windows.Forms.GroupBox();
			this.statusLabel = new System.Windows.Forms.Label();
			this.statusPictureBox = new System.Windows.Forms.PictureBox();
			this.certificateComboBox = new System.Windows.Forms.ComboBox();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.headerPanel.SuspendLayout();
			this.buttonPanel.SuspendLayout();
			this.summaryPanel.SuspendLayout();
			this.detailPanel.SuspendLayout();
			this.setupPanel.SuspendLayout();
			this.appearanceGroupBox.SuspendLayout();
			this.previewContainerPanel.SuspendLayout();
			this.previewPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.previewPictureBox)).BeginInit();
			this.certificateGroupBox.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.statusPictureBox)).BeginInit();
			this.SuspendLayout();
			// 
			// headerPanel
			// 
			this.headerPanel.BackColor = System.Drawing.Color.LightSteelBlue;
			this.headerPanel.Controls.Add(this.countLabel);
			this.headerPanel.Controls.Add(this.titleLabel);
			this.headerPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.headerPanel.Location = new System.Drawing.Point(0, 0);
			this.headerPanel.Name = StringTable.Get(15379);
			this.headerPanel.Size = new System.Drawing.Size(570, 62);
			this.headerPanel.TabIndex = 0;
			// 
			// countLabel
			// 
			this.countLabel.AutoSize = true;
			this.countLabel.Location = new System.Drawing.Point(481, 27);
			this.countLabel.Name = StringTable.Get(38033);
			this.countLabel.Size = new System.Drawing.Size(30, 13);
			this.countLabel.TabIndex = 1;
			this.countLabel.Text = StringTable.Get(38048);
			// 
			// titleLabel
			// 
			this.titleLabel.AutoSize = true;
			this.titleLabel.Font = new System.Drawing.Font(StringTable.Get(15098), 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(163)));
			this.titleLabel.Location = new System.Drawing.Point(17, 22);
			this.titleLabel.Name = StringTable.Get(38059);
			this.titleLabel.Size = new System.Drawing.Size(209, 20);
			this.titleLabel.TabIndex = 0;
			this.titleLabel.Text = StringTable.Get(38074);
			// 
			// buttonPanel
			// 
			this.buttonPanel.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
			this.buttonPanel.Controls.Add(this.toggleLabel);
			this.buttonPanel.Controls.Add(this.logoButton);
			this.buttonPanel.Controls.Add(this.signButton);
			this.buttonPanel.Controls.Add(this.closeButton);
			this.buttonPanel.Controls.Add(this.toggleButton);
			this.buttonPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.buttonPanel.Location = new System.Drawing.Point(0, 374);
			this.buttonPanel.Name = StringTable.Get(15366);
			this.buttonPanel.Size = new System.Drawing.Size(570, 48);
			this.buttonPanel.TabIndex = 1;
			// 
			// toggleLabel
			// 
			this.toggleLabel.AutoSize = true;
			this.toggleLabel.Location = new System.Drawing.Point(58, 17);
			this.toggleLabel.Name = StringTable.Get(38113);
			this.toggleLabel.Size = new System.Drawing.Size(86, 13);
			this.toggleLabel.TabIndex = 2;
			this.toggleLabel.Text = StringTable.Get(37793);
			this.toggleLabel.Visible = false;
			// 
			// logoButton
			// 
			this.logoButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.logoButton.Location = new System.Drawing.Point(216, 9);
			this.logoButton.Name = StringTable.Get(15801);
			this.logoButton.Size = new System.Drawing.Size(66, 29);
			this.logoButton.TabIndex = 1;
			this.logoButton.Text = StringTable.Get(15820);
			this.logoButton.UseVisualStyleBackColor = true;
			this.logoButton.Click += new System.EventHandler(this.LogoButton_Click);
			// 
			// signButton
			// 
			this.signButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.signButton.Enabled = false;
			this.signButton.Location = new System.Drawing.Point(315, 9);
			this.signButton.Name = StringTable.Get(31590);
			this.signButton.Size = new System.Drawing.Size(125, 29);
			this.signButton.TabIndex = 1;
			this.signButton.Text = StringTable.Get(37894);
			this.signButton.UseVisualStyleBackColor = true;
			this.signButton.Click += new System.EventHandler(this.SignButton_Click);
			// 
			// closeButton
			// 
			this.closeButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.closeButton.Location = new System.Drawing.Point(472, 9);
			this.closeButton.Name = StringTable.Get(24986);
			this.closeButton.Size = new System.Drawing.Size(78, 29);
			this.closeButton.TabIndex = 1;
			this.closeButton.Text = StringTable.Get(25005);
			this.closeButton.UseVisualStyleBackColor = true;
			this.closeButton.Click += new System.EventHandler(this.CloseButton_Click);
			// 
			// toggleButton
			// 
			this.toggleButton.Location = new System.Drawing.Point(22, 9);
			this.toggleButton.Name = StringTable.Get(38132);
			this.toggleButton.Size = new System.Drawing.Size(30, 29);
			this.toggleButton.TabIndex = 0;
			this.toggleButton.UseVisualStyleBackColor = true;
			this.toggleButton.Visible = false;
			this.toggleButton.Click += new System.EventHandler(this.ToggleButton_Click);
			// 
			// progressBar
			// 
			this.progressBar.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.progressBar.Location = new System.Drawing.Point(22, 347);
			this.progressBar.Name = StringTable.Get(38169);
			this.progressBar.Size = new System.Drawing.Size(528, 22);
			this.progressBar.TabIndex = 2;
			// 
			// summaryPanel
			// 
			this.summaryPanel.Controls.Add(this.summaryDescriptionLabel);
			this.summaryPanel.Controls.Add(this.summaryStatusLabel);
			this.summaryPanel.Controls.Add(this.summaryDescriptionCaptionLabel);
			this.summaryPanel.Controls.Add(this.summaryStatusCaptionLabel);
			this.summaryPanel.Location = new System.Drawing.Point(0, 64);
			this.summaryPanel.Name = StringTable.Get(38194);
			this.summaryPanel.Size = new System.Drawing.Size(570, 82);
			this.summaryPanel.TabIndex = 3;
			// 
			// summaryDescriptionLabel
			// 
			this.summaryDescriptionLabel.AutoSize = true;
			this.summaryDescriptionLabel.Location = new System.Drawing.Point(93, 38);
			this.summaryDescriptionLabel.Name = StringTable.Get(38217);
			this.summaryDescriptionLabel.Size = new System.Drawing.Size(89, 13);
			this.summaryDescriptionLabel.TabIndex = 1;
			this.summaryDescriptionLabel.Text = StringTable.Get(38236);
			// 
			// summaryStatusLabel
			// 
			this.summaryStatusLabel.AutoSize = true;
			this.summaryStatusLabel.Location = new System.Drawing.Point(93, 16);
			this.summaryStatusLabel.Name = StringTable.Get(38271);
			this.summaryStatusLabel.Size = new System.Drawing.Size(89, 13);
			this.summaryStatusLabel.TabIndex = 1;
			this.summaryStatusLabel.Text = StringTable.Get(38236);
			// 
			// summaryDescriptionCaptionLabel
			// 
			this.summaryDescriptionCaptionLabel.AutoSize = true;
			this.summaryDescriptionCaptionLabel.Location = new System.Drawing.Point(19, 40);
			this.summaryDescriptionCaptionLabel.Name = StringTable.Get(38292);
			this.summaryDescriptionCaptionLabel.Size = new System.Drawing.Size(58, 13);
			this.summaryDescriptionCaptionLabel.TabIndex = 0;
			this.summaryDescriptionCaptionLabel.Text = StringTable.Get(37469);
			// 
			// summaryStatusCaptionLabel
			// 
			this.summaryStatusCaptionLabel.AutoSize = true;
			this.summaryStatusCaptionLabel.Location = new System.Drawing.Point(19, 16);
			this.summaryStatusCaptionLabel.Name = StringTable.Get(38309);
			this.summaryStatusCaptionLabel.Size = new System.Drawing.Size(54, 13);
			this.summaryStatusCaptionLabel.TabIndex = 0;
			this.summaryStatusCaptionLabel.Text = StringTable.Get(37446);
			// 
			// detailPanel
			// 
			this.detailPanel.Controls.Add(this.detailDescriptionLabel);
			this.detailPanel.Controls.Add(this.detailStatusLabel);
			this.detailPanel.Controls.Add(this.certificateLinkLabel);
			this.detailPanel.Controls.Add(this.fileListView);
			this.detailPanel.Controls.Add(this.detailDescriptionCaptionLabel);
			this.detailPanel.Controls.Add(this.detailStatusCaptionLabel);
			this.detailPanel.Controls.Add(this.detailCertificateCaptionLabel);
			this.detailPanel.Location = new System.Drawing.Point(0, 64);
			this.detailPanel.Name = StringTable.Get(38326);
			this.detailPanel.Size = new System.Drawing.Size(570, 277);
			this.detailPanel.TabIndex = 4;
			// 
			// detailDescriptionLabel
			// 
			this.detailDescriptionLabel.AutoEllipsis = true;
			this.detailDescriptionLabel.Location = new System.Drawing.Point(118, 61);
			this.detailDescriptionLabel.Name = StringTable.Get(38347);
			this.detailDescriptionLabel.Size = new System.Drawing.Size(432, 13);
			this.detailDescriptionLabel.TabIndex = 3;
			this.detailDescriptionLabel.Text = StringTable.Get(38236);
			// 
			// detailStatusLabel
			// 
			this.detailStatusLabel.AutoEllipsis = true;
			this.detailStatusLabel.Location = new System.Drawing.Point(118, 38);
			this.detailStatusLabel.Name = StringTable.Get(38366);
			this.detailStatusLabel.Size = new System.Drawing.Size(432, 15);
			this.detailStatusLabel.TabIndex = 3;
			this.detailStatusLabel.Text = StringTable.Get(38236);
			// 
			// certificateLinkLabel
			// 
			this.certificateLinkLabel.ActiveLinkColor = System.Drawing.Color.Black;
			this.certificateLinkLabel.AutoEllipsis = true;
			this.certificateLinkLabel.Cursor = System.Windows.Forms.Cursors.Hand;
			this.certificateLinkLabel.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
			this.certificateLinkLabel.Location = new System.Drawing.Point(118, 16);
			this.certificateLinkLabel.Name = StringTable.Get(38387);
			this.certificateLinkLabel.Size = new System.Drawing.Size(432, 13);
			this.certificateLinkLabel.TabIndex = 2;
			this.certificateLinkLabel.TabStop = true;
			this.certificateLinkLabel.Text = StringTable.Get(38236);
			// 
			// fileListView
			// 
			this.fileListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.sourceFileColumn,
            this.signedFileColumn,
            this.infoColumn});
			this.fileListView.FullRowSelect = true;
			this.fileListView.GridLines = true;
			this.fileListView.Location = new System.Drawing.Point(22, 87);
			this.fileListView.Name = StringTable.Get(38412);
			this.fileListView.ShowItemToolTips = true;
			this.fileListView.Size = new System.Drawing.Size(528, 187);
			this.fileListView.TabIndex = 1;
			this.fileListView.UseCompatibleStateImageBehavior = false;
			this.fileListView.View = System.Windows.Forms.View.Details;
			// 
			// sourceFileColumn
			// 
			this.sourceFileColumn.Text = StringTable.Get(38427);
			this.sourceFileColumn.Width = 183;
			// 
			// signedFileColumn
			// 
			this.signedFileColumn.Text = StringTable.Get(38442);
			this.signedFileColumn.Width = 215;
			// 
			// infoColumn
			// 
			this.infoColumn.Text = StringTable.Get(38481);
			this.infoColumn.Width = 100;
			// 
			// detailDescriptionCaptionLabel
			// 
			this.detailDescriptionCaptionLabel.AutoSize = true;
			this.detailDescriptionCaptionLabel.Location = new System.Drawing.Point(19, 61);
			this.detailDescriptionCaptionLabel.Name = StringTable.Get(38502);
			this.detailDescriptionCaptionLabel.Size = new System.Drawing.Size(58, 13);
			this.detailDescriptionCaptionLabel.TabIndex = 0;
			this.detailDescriptionCaptionLabel.Text = StringTable.Get(37469);
			// 
			// detailStatusCaptionLabel
			// 
			this.detailStatusCaptionLabel.AutoSize = true;
			this.detailStatusCaptionLabel.Location = new System.Drawing.Point(19, 38);
			this.detailStatusCaptionLabel.Name = StringTable.Get(38521);
			this.detailStatusCaptionLabel.Size = new System.Drawing.Size(54, 13);
			this.detailStatusCaptionLabel.TabIndex = 0;
			this.detailStatusCaptionLabel.Text = StringTable.Get(37446);
			// 
			// detailCertificateCaptionLabel
			// 
			this.detailCertificateCaptionLabel.AutoSize = true;
			this.detailCertificateCaptionLabel.Location = new System.Drawing.Point(19, 16);
			this.detailCertificateCaptionLabel.Name = StringTable.Get(38540);
			this.detailCertificateCaptionLabel.Size = new System.Drawing.Size(52, 13);
			this.detailCertificateCaptionLabel.TabIndex = 0;
			this.detailCertificateCaptionLabel.Text = StringTable.Get(38567);
			// 
			// setupPanel
			// 
			this.setupPanel.Controls.Add(this.appearanceGroupBox);
			this.setupPanel.Controls.Add(this.certificateGroupBox);
			this.setupPanel.Location = new System.Drawing.Point(0, 64);
			this.setupPanel.Name = StringTable.Get(38586);
			this.setupPanel.Size = new System.Drawing.Size(570, 305);
			this.setupPanel.TabIndex = 5;
			// 
			// appearanceGroupBox
			// 
			this.appearanceGroupBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.appearanceGroupBox.Controls.Add(this.previewContainerPanel);
			this.appearanceGroupBox.Controls.Add(this.appearanceComboBox);
			this.appearanceGroupBox.Font = new System.Drawing.Font(StringTable.Get(15098), 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.appearanceGroupBox.Location = new System.Drawing.Point(22, 122);
			this.appearanceGroupBox.Name = StringTable.Get(15316);
			this.appearanceGroupBox.Size = new System.Drawing.Size(528, 164);
			this.appearanceGroupBox.TabIndex = 5;
			this.appearanceGroupBox.TabStop = false;
			this.appearanceGroupBox.Text = StringTable.Get(38617);
			// 
			// previewContainerPanel
			// 
			this.previewContainerPanel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.previewContainerPanel.BackColor = System.Drawing.Color.White;
			this.previewContainerPanel.Controls.Add(this.previewPanel);
			this.previewContainerPanel.Location = new System.Drawing.Point(11, 42);
			this.previewContainerPanel.Name = StringTable.Get(15931);
			this.previewContainerPanel.Size = new System.Drawing.Size(506, 116);
			this.previewContainerPanel.TabIndex = 6;
			// 
			// previewPanel
			// 
			this.previewPanel.BackColor = System.Drawing.SystemColors.ControlLightLight;
			this.previewPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.previewPanel.Controls.Add(this.previewPictureBox);
			this.previewPanel.Controls.Add(this.previewTextLabel);
			this.previewPanel.Location = new System.Drawing.Point(121, 5);
			this.previewPanel.Name = StringTable.Get(38666);
			this.previewPanel.Size = new System.Drawing.Size(252, 106);
			this.previewPanel.TabIndex = 4;
			// 
			// previewPictureBox
			// 
			this.previewPictureBox.Cursor = System.Windows.Forms.Cursors.Hand;
			this.previewPictureBox.Image = global::CryptoLib02.Properties.Resources.sigbg;
			this.previewPictureBox.Location = new System.Drawing.Point(1, 2);
			this.previewPictureBox.Name = StringTable.Get(15392);
			this.previewPictureBox.Size = new System.Drawing.Size(118, 100);
			this.previewPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			this.previewPictureBox.TabIndex = 2;
			this.previewPictureBox.TabStop = false;
			// 
			// previewTextLabel
			// 
			this.previewTextLabel.Font = new System.Drawing.Font(StringTable.Get(14620), 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.previewTextLabel.Location = new System.Drawing.Point(120, 3);
			this.previewTextLabel.Name = StringTable.Get(15415);
			this.previewTextLabel.Size = new System.Drawing.Size(130, 98);
			this.previewTextLabel.TabIndex = 3;
			this.previewTextLabel.Text = StringTable.Get(15448);
			this.previewTextLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// appearanceComboBox
			// 
			this.appearanceComboBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.appearanceComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.appearanceComboBox.FormattingEnabled = true;
			this.appearanceComboBox.Location = new System.Drawing.Point(225, 15);
			this.appearanceComboBox.Name = StringTable.Get(15714);
			this.appearanceComboBox.Size = new System.Drawing.Size(291, 21);
			this.appearanceComboBox.TabIndex = 5;
			this.appearanceComboBox.SelectedIndexChanged += new System.EventHandler(this.AppearanceComboBox_SelectedIndexChanged);
			// 
			// certificateGroupBox
			// 
			this.certificateGroupBox.Controls.Add(this.statusLabel);
			this.certificateGroupBox.Controls.Add(this.statusPictureBox);
			this.certificateGroupBox.Controls.Add(this.certificateComboBox);
			this.certificateGroupBox.Location = new System.Drawing.Point(22, 16);
			this.certificateGroupBox.Name = StringTable.Get(15139);
			this.certificateGroupBox.Size = new System.Drawing.Size(528, 100);
			this.certificateGroupBox.TabIndex = 0;
			this.certificateGroupBox.TabStop = false;
			this.certificateGroupBox.Text = StringTable.Get(38679);
			// 
			// statusLabel
			// 
			this.statusLabel.AutoSize = true;
			this.statusLabel.Location = new System.Drawing.Point(36, 69);
			this.statusLabel.Name = StringTable.Get(38720);
			this.statusLabel.Size = new System.Drawing.Size(151, 13);
			this.statusLabel.TabIndex = 4;
			this.statusLabel.Text = StringTable.Get(38745);
			// 
			// statusPictureBox
			// 
			this.statusPictureBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.statusPictureBox.Image = global::CryptoLib02.Properties.Resources.alert2;
			this.statusPictureBox.Location = new System.Drawing.Point(467, 34);
			this.statusPictureBox.Name = StringTable.Get(15213);
			this.statusPictureBox.Size = new System.Drawing.Size(24, 24);
			this.statusPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			this.statusPictureBox.TabIndex = 3;
			this.statusPictureBox.TabStop = false;
			// 
			// certificateComboBox
			// 
			this.certificateComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.certificateComboBox.FormattingEnabled = true;
			this.certificateComboBox.Location = new System.Drawing.Point(39, 37);
			this.certificateComboBox.Name = StringTable.Get(15287);
			this.certificateComboBox.Size = new System.Drawing.Size(422, 21);
			this.certificateComboBox.TabIndex = 0;
			this.certificateComboBox.DropDown += new System.EventHandler(this.CertificateComboBox_DropDown);
			this.certificateComboBox.SelectedIndexChanged += new System.EventHandler(this.CertificateComboBox_SelectedIndexChanged);
			// 
			// toolTip
			// 
			this.toolTip.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
			// 
			// SignDialog
			// 
			this.AcceptButton = this.signButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(570, 422);
			this.Controls.Add(this.setupPanel);
			this.Controls.Add(this.detailPanel);
			this.Controls.Add(this.summaryPanel);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.buttonPanel);
			this.Controls.Add(this.headerPanel);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject(StringTable.Get(15980))));
			this.MaximizeBox = false;
			this.MaximumSize = new System.Drawing.Size(586, 461);
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(586, 265);
			this.Name = StringTable.Get(38808);
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = StringTable.Get(38837);
			this.Shown += new System.EventHandler(this.SignDialog_Shown);
			this.headerPanel.ResumeLayout(false);
			this.headerPanel.PerformLayout();
			this.buttonPanel.ResumeLayout(false);
			this.buttonPanel.PerformLayout();
			this.summaryPanel.ResumeLayout(false);
			this.summaryPanel.PerformLayout();
			this.detailPanel.ResumeLayout(false);
			this.detailPanel.PerformLayout();
			this.setupPanel.ResumeLayout(false);
			this.appearanceGroupBox.ResumeLayout(false);
			this.previewContainerPanel.ResumeLayout(false);
			this.previewPanel.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.previewPictureBox)).EndInit();
			this.certificateGroupBox.ResumeLayout(false);
			this.certificateGroupBox.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.statusPictureBox)).EndInit();
			this.ResumeLayout(false);
		}
	}
}
