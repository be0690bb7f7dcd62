/*
 * A fixed-size dialog with two tabs: one edits application settings read and written through
 * AppSettings, the other manages signature appearance templates held in a SignerStore. The
 * constructor builds every control in code, then fills the settings fields and the template list.
 * Settings are written only when the save button is clicked, while adding, updating, removing or
 * choosing the default template goes straight to the store and reloads the list. The template
 * editor copies between its controls and AppearanceOption objects, clamping stored values into the
 * controls' ranges.
 */
namespace PdfSigning
{
    using System;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Windows.Forms;

    /// <summary>
    /// Form cấu hình và quản lý mẫu chữ ký
    /// </summary>
    internal class SignatureForm2 : Form
    {
        /// <summary>
        /// LoadTemplates fills the list box in the store's enumeration order, and the button
        /// handlers use list indices directly as store indices.
        /// </summary>
        private SignerStore store;

        private TabControl tabControl;
        private TabPage settingsTabPage;
        private TabPage templatesTabPage;
        private CheckBox useProxyCheckBox;
        private CheckBox useSystemProxyCheckBox;
        private CheckBox useProxyCredentialsCheckBox;
        private CheckBox bypassProxyOnLocalCheckBox;
        private TextBox proxyHostTextBox;
        private TextBox proxyPortTextBox;
        private TextBox proxyUserNameTextBox;
        private TextBox proxyPasswordTextBox;
        private CheckBox enableTimestampCheckBox;
        private TextBox timestampUrlTextBox;
        private CheckBox checkRevocationCheckBox;
        private CheckBox useOcspCheckBox;
        private TextBox retryCountTextBox;
        private TextBox extraCrlPathsTextBox;
        private CheckBox enablePdfPreviewCheckBox;
        private TextBox fileServiceUrlTextBox;
        private CheckBox useHttpTransferCheckBox;
        private TextBox httpUploadUrlTextBox;
        private Button saveSettingsButton;
        private ListBox templateListBox;
        private Label defaultLabel;
        private TextBox nameTextBox;
        private TextBox imagePathTextBox;
        private Button browseButton;
        private ComboBox displayModeComboBox;
        private CheckBox showSignerNameCheckBox;
        private CheckBox showSubjectDetailsCheckBox;
        private CheckBox showIdentifierCheckBox;
        private CheckBox showSigningDateCheckBox;
        private CheckBox showExtraTextCheckBox;
        private TextBox extraTextTextBox;
        private NumericUpDown pageNumericUpDown;
        private NumericUpDown positionXNumericUpDown;
        private NumericUpDown positionYNumericUpDown;
        private NumericUpDown widthNumericUpDown;
        private NumericUpDown heightNumericUpDown;
        private NumericUpDown rotationNumericUpDown;
        private Button addButton;
        private Button updateButton;
        private Button removeButton;
        private Button defaultButton;
        private Button closeButton;

        public SignatureForm2()
        {
            // Must run first, since LoadSettings and LoadTemplates write into the controls it
            // creates.
            this.InitializeComponent();
            // The template file lives in AppDataFolder; SignerStore only creates its own file.
            Directory.CreateDirectory(AppSettings.AppDataFolder);
            this.store = new SignerStore(AppSettings.DataFolder);
            this.LoadSettings();
            this.LoadTemplates();
        }

        private static bool ReadFlag(SettingKey key)
        {
            bool flag;
            // Anything that isn't a string parsable as a bool reads as false: "True" gives true,
            // while null, "yes" or a stored number give false.
            return bool.TryParse(AppSettings.ReadSetting(key) as string, out flag) && flag;
        }

        private static string ReadText(SettingKey key)
        {
            // A missing or non-string setting shows as an empty field.
            return AppSettings.ReadSetting(key) as string ?? "";
        }

        private void LoadSettings()
        {
            this.useProxyCheckBox.Checked = ReadFlag(SettingKey.UseProxy);
            this.useSystemProxyCheckBox.Checked = ReadFlag(SettingKey.UseSystemProxy);
            this.useProxyCredentialsCheckBox.Checked = ReadFlag(SettingKey.UseProxyCredentials);
            this.bypassProxyOnLocalCheckBox.Checked = ReadFlag(SettingKey.BypassProxyOnLocal);
            this.proxyHostTextBox.Text = ReadText(SettingKey.ProxyHost);
            this.proxyPortTextBox.Text = ReadText(SettingKey.ProxyPort);
            this.proxyUserNameTextBox.Text = ReadText(SettingKey.ProxyUserName);
            this.proxyPasswordTextBox.Text = ReadText(SettingKey.ProxyPassword);
            this.enableTimestampCheckBox.Checked = ReadFlag(SettingKey.EnableTimestamp);
            this.timestampUrlTextBox.Text = ReadText(SettingKey.TimestampUrl);
            this.checkRevocationCheckBox.Checked = ReadFlag(SettingKey.CheckRevocation);
            this.useOcspCheckBox.Checked = ReadFlag(SettingKey.UseOcsp);
            this.retryCountTextBox.Text = ReadText(SettingKey.RetryCount);
            this.extraCrlPathsTextBox.Text = ReadText(SettingKey.ExtraCrlPaths);
            this.enablePdfPreviewCheckBox.Checked = ReadFlag(SettingKey.EnablePdfPreview);
            this.fileServiceUrlTextBox.Text = ReadText(SettingKey.FileServiceUrl);
            this.useHttpTransferCheckBox.Checked = ReadFlag(SettingKey.UseHttpTransfer);
            this.httpUploadUrlTextBox.Text = ReadText(SettingKey.HttpUploadUrl);
        }

        private void saveSettingsButton_Click(object sender, EventArgs e)
        {
            // Flags are stored as "True"/"False", the form ReadFlag parses back; text fields are
            // trimmed, except the proxy user name and password, which are stored as typed.
            AppSettings.WriteSetting(SettingKey.UseProxy, this.useProxyCheckBox.Checked.ToString());
            AppSettings.WriteSetting(SettingKey.UseSystemProxy, this.useSystemProxyCheckBox.Checked.ToString());
            AppSettings.WriteSetting(SettingKey.UseProxyCredentials, this.useProxyCredentialsCheckBox.Checked.ToString());
            AppSettings.WriteSetting(SettingKey.BypassProxyOnLocal, this.bypassProxyOnLocalCheckBox.Checked.ToString());
            AppSettings.WriteSetting(SettingKey.ProxyHost, this.proxyHostTextBox.Text.Trim());
            AppSettings.WriteSetting(SettingKey.ProxyPort, this.proxyPortTextBox.Text.Trim());
            AppSettings.WriteSetting(SettingKey.ProxyUserName, this.proxyUserNameTextBox.Text);
            AppSettings.WriteSetting(SettingKey.ProxyPassword, this.proxyPasswordTextBox.Text);
            AppSettings.WriteSetting(SettingKey.EnableTimestamp, this.enableTimestampCheckBox.Checked.ToString());
            AppSettings.WriteSetting(SettingKey.TimestampUrl, this.timestampUrlTextBox.Text.Trim());
            AppSettings.WriteSetting(SettingKey.CheckRevocation, this.checkRevocationCheckBox.Checked.ToString());
            AppSettings.WriteSetting(SettingKey.UseOcsp, this.useOcspCheckBox.Checked.ToString());
            AppSettings.WriteSetting(SettingKey.RetryCount, this.retryCountTextBox.Text.Trim());
            AppSettings.WriteSetting(SettingKey.ExtraCrlPaths, this.extraCrlPathsTextBox.Text.Trim());
            AppSettings.WriteSetting(SettingKey.EnablePdfPreview, this.enablePdfPreviewCheckBox.Checked.ToString());
            AppSettings.WriteSetting(SettingKey.FileServiceUrl, this.fileServiceUrlTextBox.Text.Trim());
            AppSettings.WriteSetting(SettingKey.UseHttpTransfer, this.useHttpTransferCheckBox.Checked.ToString());
            AppSettings.WriteSetting(SettingKey.HttpUploadUrl, this.httpUploadUrlTextBox.Text.Trim());
            MessageBox.Show("Đã lưu cấu hình.", this.Text);
        }

        private void LoadTemplates()
        {
            this.templateListBox.Items.Clear();
            foreach (AppearanceOption option in this.store)
            {
                this.templateListBox.Items.Add(option);
            }
            // A DefaultIndex outside the list, such as -1 when no default was chosen, shows the
            // "not chosen" text instead of throwing.
            this.defaultLabel.Text = "Mẫu mặc định: " + (this.store.DefaultIndex >= 0 && this.store.DefaultIndex < this.store.Count ? this.store[this.store.DefaultIndex].Name : "(chưa chọn)");
        }

        private AppearanceOption ReadTemplate()
        {
            AppearanceOption option = new AppearanceOption(this.nameTextBox.Text.Trim(), this.imagePathTextBox.Text.Trim());
            // SelectedIndex is -1 when nothing is selected; Max maps that to mode 0.
            option.DisplayMode = Math.Max(0, this.displayModeComboBox.SelectedIndex);
            option.ShowSignerName = this.showSignerNameCheckBox.Checked;
            option.ShowSubjectDetails = this.showSubjectDetailsCheckBox.Checked;
            option.ShowIdentifier = this.showIdentifierCheckBox.Checked;
            option.ShowSigningDate = this.showSigningDateCheckBox.Checked;
            option.ShowExtraText = this.showExtraTextCheckBox.Checked;
            option.ExtraText = this.extraTextTextBox.Text;
            // The decimal values are cast down; Page 0 means the last page, and X and Y keep their
            // one decimal place as floats.
            option.Page = (int)this.pageNumericUpDown.Value;
            option.PositionX = (float)this.positionXNumericUpDown.Value;
            option.PositionY = (float)this.positionYNumericUpDown.Value;
            option.Width = (int)this.widthNumericUpDown.Value;
            option.Height = (int)this.heightNumericUpDown.Value;
            option.Rotation = (int)this.rotationNumericUpDown.Value;
            return option;
        }

        private void templateListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            AppearanceOption option = this.templateListBox.SelectedItem as AppearanceOption;
            if (option == null)
            {
                return;
            }
            this.nameTextBox.Text = option.Name;
            this.imagePathTextBox.Text = option.ImagePath;
            // Clamped to 0..2, the combo's three items, because an out-of-range SelectedIndex
            // throws.
            this.displayModeComboBox.SelectedIndex = Math.Min(2, Math.Max(0, option.DisplayMode));
            this.showSignerNameCheckBox.Checked = option.ShowSignerName;
            this.showSubjectDetailsCheckBox.Checked = option.ShowSubjectDetails;
            this.showIdentifierCheckBox.Checked = option.ShowIdentifier;
            this.showSigningDateCheckBox.Checked = option.ShowSigningDate;
            this.showExtraTextCheckBox.Checked = option.ShowExtraText;
            this.extraTextTextBox.Text = option.ExtraText;
            // NumericUpDown.Value throws outside Minimum..Maximum, so stored values are clamped
            // first; a template of width 5 shows as 10, and one of page 12000 shows as 9999.
            this.pageNumericUpDown.Value = Math.Max(this.pageNumericUpDown.Minimum, Math.Min(this.pageNumericUpDown.Maximum, option.Page));
            this.positionXNumericUpDown.Value = (decimal)Math.Max(0f, Math.Min(100f, option.PositionX));
            this.positionYNumericUpDown.Value = (decimal)Math.Max(0f, Math.Min(100f, option.PositionY));
            this.widthNumericUpDown.Value = Math.Max(this.widthNumericUpDown.Minimum, Math.Min(this.widthNumericUpDown.Maximum, option.Width));
            this.heightNumericUpDown.Value = Math.Max(this.heightNumericUpDown.Minimum, Math.Min(this.heightNumericUpDown.Maximum, option.Height));
            this.rotationNumericUpDown.Value = Math.Max(0, Math.Min(3, option.Rotation));
        }

        private void addButton_Click(object sender, EventArgs e)
        {
            if (this.nameTextBox.Text.Trim().Length == 0)
            {
                MessageBox.Show("Vui lòng nhập tên mẫu chữ ký.", this.Text);
                return;
            }
            // A new template becomes the default only when no default is set; the selection then
            // moves to the last list entry.
            this.store.Add(this.ReadTemplate(), this.store.DefaultIndex < 0);
            this.LoadTemplates();
            this.templateListBox.SelectedIndex = this.templateListBox.Items.Count - 1;
        }

        private void updateButton_Click(object sender, EventArgs e)
        {
            int index = this.templateListBox.SelectedIndex;
            if (index < 0)
            {
                return;
            }
            // The replacement is built fresh from the editor, so properties it has no control for
            // (Org, SignatureType, SignWithDefaultPosition) take the constructor's defaults.
            this.store[index] = this.ReadTemplate();
            this.LoadTemplates();
            // LoadTemplates clears the list and its selection; reselecting the index also refills
            // the editor through SelectedIndexChanged.
            this.templateListBox.SelectedIndex = index;
        }

        private void removeButton_Click(object sender, EventArgs e)
        {
            int index = this.templateListBox.SelectedIndex;
            if (index < 0)
            {
                return;
            }
            this.store.RemoveAt(index);
            // Nothing is reselected after a removal, so the editor still shows the removed
            // template's values.
            this.LoadTemplates();
        }

        private void defaultButton_Click(object sender, EventArgs e)
        {
            int index = this.templateListBox.SelectedIndex;
            if (index < 0)
            {
                return;
            }
            this.store.DefaultIndex = index;
            this.LoadTemplates();
            this.templateListBox.SelectedIndex = index;
        }

        private void browseButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                // The image pattern also admits .jpeg, which the label does not list.
                dialog.Filter = "Hình ảnh (*.png;*.jpg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|Tất cả (*.*)|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    this.imagePathTextBox.Text = dialog.FileName;
                }
            }
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private static Label AddLabel(Control parent, string text, int x, int y)
        {
            Label label = new Label();
            label.AutoSize = true;
            // Labels sit 3 pixels lower than their row so their text lines up with the 20-pixel
            // controls beside them.
            label.Location = new Point(x, y + 3);
            label.Text = text;
            parent.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Every text row puts its label at x 10 and its box at x 200, so all boxes on the settings
        /// tab line up.
        /// </summary>
        private static TextBox AddTextBox(Control parent, string label, int y, int width)
        {
            AddLabel(parent, label, 10, y);
            TextBox textBox = new TextBox();
            textBox.Location = new Point(200, y);
            textBox.Size = new Size(width, 20);
            parent.Controls.Add(textBox);
            return textBox;
        }

        private static CheckBox AddCheckBox(Control parent, string text, int x, int y)
        {
            CheckBox checkBox = new CheckBox();
            checkBox.AutoSize = true;
            checkBox.Location = new Point(x, y);
            checkBox.Text = text;
            parent.Controls.Add(checkBox);
            return checkBox;
        }

        /// <summary>
        /// The control sits 90 pixels right of its label; decimals sets the shown decimal places, 1
        /// for the X and Y percent fields.
        /// </summary>
        private static NumericUpDown AddNumber(Control parent, string label, int x, int y, int minimum, int maximum, int decimals)
        {
            AddLabel(parent, label, x, y);
            NumericUpDown number = new NumericUpDown();
            number.Location = new Point(x + 90, y);
            number.Size = new Size(70, 20);
            number.Minimum = minimum;
            number.Maximum = maximum;
            number.DecimalPlaces = decimals;
            parent.Controls.Add(number);
            return number;
        }

        private static Button AddButton(Control parent, string text, int x, int y, EventHandler handler)
        {
            Button button = new Button();
            button.Location = new Point(x, y);
            button.Size = new Size(110, 26);
            button.Text = text;
            // The click handler is wired as the button is made, so InitializeComponent needs no
            // separate event wiring.
            button.Click += handler;
            parent.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Builds the whole layout in code between SuspendLayout and ResumeLayout; the editor
        /// starts at page 1, size 140 by 55 and display mode 0, matching AppearanceOption's
        /// constructor defaults, with the signer-name, subject-details and identifier boxes
        /// checked.
        /// </summary>
        private void InitializeComponent()
        {
            this.tabControl = new TabControl();
            this.settingsTabPage = new TabPage();
            this.templatesTabPage = new TabPage();
            this.SuspendLayout();
            // 
            // settingsTabPage
            // 
            this.settingsTabPage.Text = "Cấu hình";
            this.useProxyCheckBox = AddCheckBox(this.settingsTabPage, "Sử dụng proxy", 10, 10);
            this.useSystemProxyCheckBox = AddCheckBox(this.settingsTabPage, "Dùng proxy mặc định của hệ thống", 200, 10);
            this.useProxyCredentialsCheckBox = AddCheckBox(this.settingsTabPage, "Proxy cần xác thực", 10, 35);
            this.bypassProxyOnLocalCheckBox = AddCheckBox(this.settingsTabPage, "Không dùng proxy cho địa chỉ nội bộ", 200, 35);
            this.proxyHostTextBox = AddTextBox(this.settingsTabPage, "Địa chỉ proxy", 60, 200);
            this.proxyPortTextBox = AddTextBox(this.settingsTabPage, "Cổng proxy", 85, 80);
            this.proxyUserNameTextBox = AddTextBox(this.settingsTabPage, "Tên đăng nhập proxy", 110, 200);
            this.proxyPasswordTextBox = AddTextBox(this.settingsTabPage, "Mật khẩu proxy", 135, 200);
            this.proxyPasswordTextBox.UseSystemPasswordChar = true;
            this.enableTimestampCheckBox = AddCheckBox(this.settingsTabPage, "Đóng dấu thời gian", 10, 165);
            this.timestampUrlTextBox = AddTextBox(this.settingsTabPage, "Địa chỉ dịch vụ dấu thời gian", 190, 330);
            this.checkRevocationCheckBox = AddCheckBox(this.settingsTabPage, "Kiểm tra thu hồi chứng thư số", 10, 220);
            this.useOcspCheckBox = AddCheckBox(this.settingsTabPage, "Kiểm tra thu hồi qua OCSP", 250, 220);
            this.retryCountTextBox = AddTextBox(this.settingsTabPage, "Số lần thử lại", 245, 80);
            this.extraCrlPathsTextBox = AddTextBox(this.settingsTabPage, "Đường dẫn CRL bổ sung (|)", 270, 330);
            this.enablePdfPreviewCheckBox = AddCheckBox(this.settingsTabPage, "Xem trước PDF", 10, 300);
            this.useHttpTransferCheckBox = AddCheckBox(this.settingsTabPage, "Tải tập tin qua HTTP", 200, 300);
            this.fileServiceUrlTextBox = AddTextBox(this.settingsTabPage, "Địa chỉ dịch vụ tập tin", 325, 330);
            this.httpUploadUrlTextBox = AddTextBox(this.settingsTabPage, "Địa chỉ tải lên HTTP", 350, 330);
            this.saveSettingsButton = AddButton(this.settingsTabPage, "Lưu cấu hình", 420, 385, this.saveSettingsButton_Click);
            // 
            // templatesTabPage
            // 
            this.templatesTabPage.Text = "Mẫu chữ ký";
            this.templateListBox = new ListBox();
            this.templateListBox.Location = new Point(10, 10);
            this.templateListBox.Size = new Size(170, 330);
            this.templateListBox.SelectedIndexChanged += new EventHandler(this.templateListBox_SelectedIndexChanged);
            this.templatesTabPage.Controls.Add(this.templateListBox);
            this.defaultLabel = AddLabel(this.templatesTabPage, "", 10, 345);
            Panel editPanel = new Panel();
            editPanel.Location = new Point(190, 0);
            editPanel.Size = new Size(360, 380);
            this.templatesTabPage.Controls.Add(editPanel);
            AddLabel(editPanel, "Tên mẫu", 0, 10);
            this.nameTextBox = new TextBox();
            this.nameTextBox.Location = new Point(90, 10);
            this.nameTextBox.Size = new Size(250, 20);
            editPanel.Controls.Add(this.nameTextBox);
            AddLabel(editPanel, "Hình ảnh", 0, 38);
            this.imagePathTextBox = new TextBox();
            this.imagePathTextBox.Location = new Point(90, 38);
            this.imagePathTextBox.Size = new Size(190, 20);
            editPanel.Controls.Add(this.imagePathTextBox);
            this.browseButton = AddButton(editPanel, "...", 285, 36, this.browseButton_Click);
            this.browseButton.Size = new Size(55, 24);
            AddLabel(editPanel, "Hiển thị", 0, 66);
            this.displayModeComboBox = new ComboBox();
            this.displayModeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.displayModeComboBox.Items.AddRange(new object[] { "Chỉ mô tả", "Chỉ hình ảnh", "Hình ảnh và mô tả" });
            this.displayModeComboBox.Location = new Point(90, 66);
            this.displayModeComboBox.Size = new Size(250, 21);
            this.displayModeComboBox.SelectedIndex = 0;
            editPanel.Controls.Add(this.displayModeComboBox);
            this.showSignerNameCheckBox = AddCheckBox(editPanel, "Người ký", 0, 96);
            this.showSubjectDetailsCheckBox = AddCheckBox(editPanel, "Thư điện tử", 120, 96);
            this.showIdentifierCheckBox = AddCheckBox(editPanel, "Đơn vị", 240, 96);
            this.showSigningDateCheckBox = AddCheckBox(editPanel, "Ngày ký", 0, 120);
            this.showExtraTextCheckBox = AddCheckBox(editPanel, "Dòng thêm", 120, 120);
            this.showSignerNameCheckBox.Checked = this.showSubjectDetailsCheckBox.Checked = this.showIdentifierCheckBox.Checked = true;
            AddLabel(editPanel, "Nội dung thêm", 0, 148);
            this.extraTextTextBox = new TextBox();
            this.extraTextTextBox.Location = new Point(90, 148);
            this.extraTextTextBox.Size = new Size(250, 20);
            editPanel.Controls.Add(this.extraTextTextBox);
            this.pageNumericUpDown = AddNumber(editPanel, "Trang (0: cuối)", 0, 180, 0, 9999, 0);
            this.rotationNumericUpDown = AddNumber(editPanel, "Góc quay (0-3)", 175, 180, 0, 3, 0);
            this.positionXNumericUpDown = AddNumber(editPanel, "X (% trang)", 0, 208, 0, 100, 1);
            this.positionYNumericUpDown = AddNumber(editPanel, "Y (% trang)", 175, 208, 0, 100, 1);
            this.widthNumericUpDown = AddNumber(editPanel, "Rộng", 0, 236, 10, 2000, 0);
            this.heightNumericUpDown = AddNumber(editPanel, "Cao", 175, 236, 10, 2000, 0);
            this.pageNumericUpDown.Value = 1;
            this.widthNumericUpDown.Value = 140;
            this.heightNumericUpDown.Value = 55;
            this.addButton = AddButton(editPanel, "Thêm mới", 0, 275, this.addButton_Click);
            this.updateButton = AddButton(editPanel, "Lưu mẫu", 115, 275, this.updateButton_Click);
            this.removeButton = AddButton(editPanel, "Xóa", 230, 275, this.removeButton_Click);
            this.defaultButton = AddButton(editPanel, "Đặt mặc định", 0, 307, this.defaultButton_Click);
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.settingsTabPage);
            this.tabControl.Controls.Add(this.templatesTabPage);
            this.tabControl.Location = new Point(5, 5);
            this.tabControl.Size = new Size(570, 445);
            // 
            // SignatureForm2
            // 
            this.closeButton = AddButton(this, "Đóng", 460, 458, this.closeButton_Click);
            this.AutoScaleMode = AutoScaleMode.None;
            this.ClientSize = new Size(580, 492);
            this.Controls.Add(this.tabControl);
            this.Font = new Font("Arial", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SignatureForm2";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Cấu hình và mẫu chữ ký";
            this.ResumeLayout(false);
        }
    }
}
