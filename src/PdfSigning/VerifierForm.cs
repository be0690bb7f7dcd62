/*
 * Verifies a detached CMS signature over a document and shows the outcome in a dialog with three
 * result rows: signature, signer certificate and timestamp. The constructor decodes both Base64
 * inputs and wires a BackgroundWorker. Form_Shown starts the worker, and Worker_DoWork runs the
 * checks off the UI thread. Worker_ProgressChanged draws each row from {step, phase, message}
 * reports, and Worker_RunWorkerCompleted fills in the signer, the times and the overall verdict.
 * DoWork passes results through shared fields (the two certificates, both times and the
 * hasError/hasWarning flags), which the completion handler reads only after the worker ends.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Org.BouncyCastle.Cms;

using Org.BouncyCastle.Tsp;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.X509.Store;
using System.Security.Cryptography.Pkcs;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Net;
using System.Drawing;
using CryptoLib02.Properties;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;

namespace PdfSigning{
/// <summary>
/// One instance checks one document/signature pair: the worker is wired once in the constructor and
/// started from the Shown event.
/// </summary>
internal class VerifierForm : Form{

    private const int StepSignature = 0;
    private const int StepCertificate = 1;
    private const int StepTimestamp = 2;
    private const int StepFailed = 3;

    /// <summary>
    /// Set by Worker_DoWork as checks run. The completion handler shows an error verdict if
    /// hasError is set, else a warning verdict if hasWarning is set, else a pass.
    /// </summary>
    private bool hasWarning;
    private bool hasError;
    
    private byte[] documentData;
    private byte[] signatureData;
    
    /// <summary>
    /// Filled by Worker_DoWork from the first signer and from the timestamp's first signer.
    /// tsaCertificate stays null, or is reset to null, when no timestamp verifies, and that hides
    /// the timestamp group.
    /// </summary>
    private X509Certificate2 signerCertificate;
    private X509Certificate2 tsaCertificate;
    
    private DateTime signingTime;       //Thoi gian ky
    /// <summary>
    /// DateTime.MinValue, the field default, means no verified timestamp; both the validation-time
    /// choice and the timestamp display test for it.
    /// </summary>
    private DateTime timestampTime;       //Thoi gian ky theo TSA

    private IContainer components;
    private GroupBox signerGroup;
    private LinkLabel signerLink;
    private PictureBox statusIcon;
    private Label signerCaptionLabel;
    private Label signingTimeLabel;
    private Label statusLabel;
    private Panel buttonPanel;
    private Button okButton;
    private GroupBox timestampGroup;
    private LinkLabel tsaLink;
    private Label tsaCaptionLabel;
    private Label timestampTimeLabel;
    private GroupBox resultGroup;
    private PictureBox timestampResultIcon;
    private PictureBox certificateResultIcon;
    private PictureBox signatureResultIcon;
    private Label resultTimeLabel;
    private Label timestampResultLabel;
    private Label certificateResultLabel;
    private Label signatureResultLabel;
    /// <summary>
    /// Runs the checks off the UI thread, so controls are only changed in the progress and
    /// completion handlers.
    /// </summary>
    private BackgroundWorker worker = new BackgroundWorker();

    public VerifierForm(string documentBase64,string signatureBase64){

        InitializeComponent();

        this.Text = ErrorLogger.Caption;

        // Both inputs go through the same two substring replacements before Base64 decoding.
        // Malformed Base64 makes Convert.FromBase64String throw out of the constructor, so the
        // form is never created.
        string documentText = documentBase64.Replace(StringTable.Get(23384),StringTable.Get(139));
        documentText = documentText.Replace(StringTable.Get(23387),StringTable.Get(23390));
        string signatureText = signatureBase64.Replace(StringTable.Get(23384),StringTable.Get(139));
        signatureText = signatureText.Replace(StringTable.Get(23387),StringTable.Get(23390));

        documentData = Convert.FromBase64String(documentText);
        this.signatureData = Convert.FromBase64String(signatureText);

        // Only wiring happens here; the worker is started from Form_Shown so the dialog is visible
        // while checks run.
        worker.WorkerReportsProgress = true;
        worker.WorkerSupportsCancellation = true;
        worker.ProgressChanged += new ProgressChangedEventHandler(Worker_ProgressChanged);
        worker.DoWork += new DoWorkEventHandler(Worker_DoWork);
        worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_RunWorkerCompleted);
    }

    /// <summary>
    /// Truy vấn chứng thư số của chủ ký
    /// </summary>
    private Org.BouncyCastle.X509.X509Certificate FindCertificate(SignerInformation signer, IX509Store store){
        // Matches on the issuer and serial number carried in the signer identifier. The first
        // match wins, and null is returned when the store has none, leaving the caller to handle
        // it.
        Org.BouncyCastle.X509.X509Certificate certificate = null;
        X509CertStoreSelector selector = new X509CertStoreSelector();
        selector.Issuer = ((X509CertStoreSelector)signer.SignerID).Issuer;
        selector.SerialNumber = ((X509CertStoreSelector)signer.SignerID).SerialNumber;
        IList matches = new ArrayList(store.GetMatches(selector));
        if(matches.Count > 0){
            certificate = (Org.BouncyCastle.X509.X509Certificate)matches[0];                        
        }
        return certificate;
    }

    /// <summary>
    /// Chuyển từ kiểu ANS.1 về DateTime
    /// </summary>
    private DateTime ToDateTime(Asn1Encodable value){
        // Tries UTCTime first, then GeneralizedTime, swallowing each parse failure; if neither
        // form fits, DateTime.MinValue is returned. ToAdjustedDateTime expands the two-digit
        // UTCTime year to four digits.
        try {
            DerUtcTime utcTime = DerUtcTime.GetInstance(value);
            return utcTime.ToAdjustedDateTime();            
        }catch{}
        try{
            DerGeneralizedTime generalizedTime = DerGeneralizedTime.GetInstance(value);
            return generalizedTime.ToDateTime();
        }catch{}
        return DateTime.MinValue;
    }

    /// <summary>
    /// Trả về thông tin ký trên tsa
    /// </summary>
    private TimeStampToken GetTimeStampToken(SignerInformation signer) {
        // Returns null when the signer has no unsigned attributes or no signature-timestamp
        // attribute, so a missing timestamp is not an error here.
        AttributeTable unsignedAttributes = signer.UnsignedAttributes;
        if(unsignedAttributes == null){
            return null;
        }
        Attribute tokenAttribute = unsignedAttributes[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
        if(tokenAttribute == null){
            return null;
        }
        try {
            // Only the first attribute value is parsed, as CMS SignedData wrapped in a timestamp
            // token. Any parse failure becomes an exception with a fixed message, and because this
            // is called inside DoWork's outer try, that ends verification as fatal.
            return new TimeStampToken(new CmsSignedData(tokenAttribute.AttrValues[0].ToAsn1Object().GetEncoded()));                
        }catch{
            throw new Exception(StringTable.Get(18755));
        }
    }

    /// <summary>
    /// Thực hiện kiểm tra chữ ký Và trả kết quả            
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="System.ComponentModel.DoWorkEventArgs"/> instance containing the event data.</param>
    private void Worker_DoWork(object sender, DoWorkEventArgs e){
        // Settings are read fresh on each run. They feed the revocation, OCSP, extra-CRL-path and
        // proxy choices for both certificate validations.
        AppSettings settings = new AppSettings();
        hasWarning = hasError = false;
        // Reports step 0, phase 0 with an empty message first, so the signature row shows its
        // in-progress state.
        worker.ReportProgress(0,new object[]{0,0,""});
                
        CmsSignedData signedData = null;
        TimeStampToken timeStampToken = null;
        byte[] signatureValue = null;

        try{
            try{
                // A signature blob that is not CMS SignedData is fatal. Step 3 is reported, and
                // e.Result carries the message so the completion handler marks every row failed
                // and closes the form.
                signedData = new CmsSignedData(signatureData);
            }catch{
                hasError = true;
                worker.ReportProgress(0, new object[]{ 3,1, StringTable.Get(18885)});
                e.Result = StringTable.Get(18885);
                return;
            }        

            // The document bytes become detached content (second argument true), so the signature
            // is checked against this data rather than any embedded content.
            SignedCms signedCms = new SignedCms(new System.Security.Cryptography.Pkcs.ContentInfo(documentData), true);
            byte[] encoded = null;
            encoded = signedData.GetEncoded();
            // Re-encoding the parsed BouncyCastle object gives the bytes that SignedCms decodes; a
            // decode failure reaches the outer catch and is fatal.
            signedCms.Decode(encoded);

            // Kiểm tra chữ ký
            try{
                 // Passing true checks only the signature value, not the signer's certificate
                 // chain, which step 1 validates separately. A bad signature is not fatal: it sets
                 // hasError and the remaining steps still run.
                 signedCms.CheckSignature(true);
                 worker.ReportProgress(0,new object[]{0,1,""});
            }catch(Exception ex){
                hasError = true;
                ErrorLogger.Log(ex);
                worker.ReportProgress(0,new object[]{0,1, StringTable.Get(18946)});            
            }

            SignerInformationStore signerStore = signedData.GetSignerInfos();
            // Certificates embedded in the signature; the signer's certificate is looked up among
            // them by issuer and serial.
            IX509Store certificateStore = signedData.GetCertificates(StringTable.Get(18991));

            IEnumerator signerEnumerator = signerStore.GetSigners().GetEnumerator();
            try{            
                // Only the first signer is used, because the loop always breaks. If its
                // certificate is not found or it lacks a signing-time attribute, the resulting
                // exception reaches the outer catch and is reported as fatal.
                while(signerEnumerator.MoveNext()){
                    SignerInformation signer = (SignerInformation) signerEnumerator.Current;
                    Org.BouncyCastle.X509.X509Certificate certificate = null;
                    certificate = FindCertificate(signer,certificateStore);
                    signerCertificate = new X509Certificate2(certificate.GetEncoded());
                    Attribute signingTimeAttribute = signer.SignedAttributes[CmsAttributes.SigningTime];
                    // Stored in local time; this is the fallback for validation and display when
                    // no timestamp verifies.
                    this.signingTime = ToDateTime(signingTimeAttribute.AttrValues[0]).ToLocalTime();                
                    timeStampToken = GetTimeStampToken(signer);
                    // The raw signature value is kept because the timestamp's message imprint must
                    // be the digest of exactly these bytes.
                    signatureValue = signer.GetSignature();
                    break;
                }
            }finally{
                // Enumerators from non-generic collections are not typed as IDisposable, so
                // disposal goes through a cast when the enumerator supports it.
                IDisposable disposable = signerEnumerator as IDisposable;
                if(disposable != null){
                    disposable.Dispose();
                }
            }
        }catch(Exception ex){
            // Any failure while parsing the signature or reading the first signer lands here, and
            // ends the run the same way as an unparsable signature.
            ErrorLogger.Log(ex);
            hasError = true;
            worker.ReportProgress(0, new object[]{ 3,1, StringTable.Get(18885)});
            e.Result = StringTable.Get(18885);
            return;
        }
               

        // Kiem tra chu ky cua ts truoc de lay thoi gian kiem tra chung thu
        Exception timestampException = null;
        // Timestamp problems are caught in this block rather than ending the run, so certificate
        // validation still happens with a fallback time.
        try {
            if(timeStampToken != null){
                // Kiem tra chu ky cua ts co dung chu ky cua tan cmS

                byte[] imprintDigest = timeStampToken.TimeStampInfo.GetMessageImprintDigest();
                // Hashes the signature value with the imprint's own algorithm. The two digests are
                // compared as Base64 text, so any byte difference fails with a fixed message.
                // Example: a SHA-256 imprint must equal SHA-256 of the signer's signature bytes.
                byte[] signatureDigest = Org.BouncyCastle.Security.DigestUtilities.CalculateDigest(timeStampToken.TimeStampInfo.MessageImprintAlgOid, signatureValue);
                string imprintText = Convert.ToBase64String(imprintDigest);
                string signatureDigestText = Convert.ToBase64String(signatureDigest);

                if(!imprintText.Equals(signatureDigestText)){
                    throw new Exception(StringTable.Get(20058));
                }

                // The token is itself CMS SignedData; its signers and certificates are read the
                // same way as for the main signature.
                ICollection tsaSigners = timeStampToken.ToCmsSignedData().GetSignerInfos().GetSigners();
                IX509Store tsaStore = timeStampToken.GetCertificates(StringTable.Get(18991));                
                Org.BouncyCastle.X509.X509Certificate tsaCert = null;                

                IEnumerator tsaEnumerator = tsaSigners.GetEnumerator();
                try{
                    // The first TSA signer decides: its certificate and the token's generation
                    // time are stored, then the loop either breaks or throws. With no TSA signers
                    // nothing is stored and tsaCertificate stays null.
                    while(tsaEnumerator.MoveNext()){
                        SignerInformation tsaSigner = (SignerInformation) tsaEnumerator.Current;
                        tsaCert = FindCertificate(tsaSigner,tsaStore);
                        tsaCertificate = new X509Certificate2(tsaCert.GetEncoded());
                        // GenTime is converted to local time, matching how signingTime is stored.
                        this.timestampTime = timeStampToken.TimeStampInfo.GenTime.ToLocalTime();
                        // Checks the TSA signature with the found certificate. If no certificate
                        // had matched, the GetEncoded call above would already have thrown.
                        if(tsaSigner.Verify(tsaCert)){
                            break;
                        }else{
                            throw new Exception(StringTable.Get(20111));
                        }
                    }
                }finally{
                    IDisposable disposable = tsaEnumerator as IDisposable;
                    if(disposable != null){
                        disposable.Dispose();
                    }
                }
                
            }
        }catch(Exception ex){
            // Kept for the timestamp step, which rethrows it so its message reaches the timestamp
            // row.
            timestampException = ex;
            // An unverified timestamp names no time and no TSA.
            tsaCertificate = null;
            this.timestampTime = DateTime.MinValue;
        }

        // Certificates are judged at the timestamp time only when a timestamp verified; otherwise
        // at the signing time. Example: if the imprint check threw, timestampTime was reset to
        // MinValue, so validationTime becomes signingTime.
        DateTime validationTime =  (timestampException != null || timestampTime == DateTime.MinValue) ? signingTime : timestampTime;

        // Kiểm tra số series
        worker.ReportProgress(0,new object[]{1,0,""});
        // Builds the signer-certificate validator for validationTime, with the revocation, OCSP
        // and extra CRL options taken from settings.
        CertificateValidator validator = new CertificateValidator(signerCertificate,validationTime ,settings.CheckRevocation, settings.UseOcsp, settings.ExtraCrlPaths);
        
        if(settings.UseProxy){
            if(settings.UseSystemProxy){
                // With the system proxy chosen, the process-wide WebRequest.DefaultWebProxy is
                // replaced, and the current user's network credentials are added when the proxy
                // has none. Otherwise only this validator gets the configured proxy.
                IWebProxy systemProxy = WebRequest.GetSystemWebProxy();
                if(systemProxy.Credentials == null){
                    systemProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                }
                WebRequest.DefaultWebProxy = systemProxy;
            }
            else{
                validator.Proxy = settings.Proxy;
            }
        }

        int result = validator.Validate();

        // Each failure code maps to a fixed message. Revoked, intermediate-revoked, expired,
        // not-yet-valid, chain, missing CRL URL and untrusted-root results set hasError. CRL
        // download failure, invalid CRL and unchecked revocation set only hasWarning.
        if(result != CertificateValidator.StatusValid) {
            string message = "";
            switch (result){
                case CertificateValidator.CertificateRevoked:
                    hasError = true;
                    message = StringTable.Get(19012);
                    break;
                case CertificateValidator.IntermediateRevoked:
                    hasError = true;
                    message = StringTable.Get(19101);
                    break;
                case CertificateValidator.StatusExpired:
                    hasError = true;
                    message = StringTable.Get(19204);
                    break;
                case CertificateValidator.StatusNotYetValid:
                    hasError = true;
                    message = StringTable.Get(19291);
                    break;
                case CertificateValidator.CrlDownloadFailed:
                    hasWarning = true;
                    message = StringTable.Get(19386); 
                    break;
                case CertificateValidator.ChainBuildFailed:
                    hasError = true;
                    message = StringTable.Get(19493);
                    break;
                case CertificateValidator.CrlNotValid:
                    hasWarning = true;
                    message = StringTable.Get(19623);
                    break;
                case CertificateValidator.NoCrlUrl:
                    hasError = true;
                    message = StringTable.Get(19805);
                    break;
                case CertificateValidator.RevocationNotChecked:
                    hasWarning = true;
                    message = StringTable.Get(19965);
                    break;
                case CertificateValidator.RootNotTrusted:
                    hasError = true;
                    message = Localizer.GetString(14092);
                    break;
            }
            // A non-empty message tells the progress handler to draw the certificate row as
            // failed.
            worker.ReportProgress(0,new object[]{1,1, message});
        }else{
            worker.ReportProgress(0,new object[]{1,1,""});
        }
        
        // Kiem tra timestamp
        try {
            
            worker.ReportProgress(0,new object[]{2,0,""});
            
            // Rethrowing the captured timestamp failure sends its message to the timestamp row
            // through the catch below, with hasError set.
            if(timestampException != null){
                throw timestampException;
            }

            // No timestamp, or a token without signers, leaves tsaCertificate null; that is a
            // warning, not an error.
            if(tsaCertificate == null){
                hasWarning = true;
                worker.ReportProgress(0,new object[]{2,1,StringTable.Get(20226)});
            }else{
                // The TSA certificate is checked at the same validationTime as the signer
                // certificate, with the same proxy handling.
                CertificateValidator tsaValidator = new CertificateValidator(tsaCertificate, validationTime ,settings.CheckRevocation, settings.UseOcsp, settings.ExtraCrlPaths);
                if(settings.UseProxy){
                    if(settings.UseSystemProxy){
                        IWebProxy systemProxy = WebRequest.GetSystemWebProxy();
                        if(systemProxy.Credentials == null){
                            systemProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                        }
                        WebRequest.DefaultWebProxy = systemProxy;
                    }
                    else{
                        tsaValidator.Proxy = settings.Proxy;
                    }
                }

                int tsaResult = tsaValidator.Validate();
                if(tsaResult != CertificateValidator.StatusValid){
                    // Any non-valid TSA result raises at least a warning; the cases below also set
                    // hasError for the serious ones.
                    hasWarning = true;
                    string message = "";
                    switch (tsaResult){
                        case CertificateValidator.CertificateRevoked:
                            hasError = true;
                            message = StringTable.Get(20297);
                            break;
                        case CertificateValidator.IntermediateRevoked:
                            hasError = true;
                            message = StringTable.Get(20388);
                            break;
                        case CertificateValidator.StatusExpired:
                            hasError = true;
                            message = StringTable.Get(20493);
                            break;
                        case CertificateValidator.StatusNotYetValid:
                            hasError = true;
                            message = StringTable.Get(20582);
                            break;
                        case CertificateValidator.CrlDownloadFailed:
                            hasWarning = true;
                            message = StringTable.Get(20679);
                            break;
                        case CertificateValidator.ChainBuildFailed:
                            hasError = true;
                            message = StringTable.Get(20788);
                            break;
                        case CertificateValidator.CrlNotValid:
                            hasWarning = true;
                            message = StringTable.Get(20920);
                            break;
                        case CertificateValidator.NoCrlUrl:
                            hasError = true;
                            message = StringTable.Get(21104);
                            break;
                        case CertificateValidator.RevocationNotChecked:
                            hasWarning = true;
                            message = StringTable.Get(21266);
                            break;
                        case CertificateValidator.RootNotTrusted:
                            hasError = true;
                            message = Localizer.GetString(14092);
                            break;
                    }
                    worker.ReportProgress(0,new object[]{2,1,message});
                }else{
                    worker.ReportProgress(0,new object[]{2,1,""});
                }
            }            
        }catch(Exception ex){
            // Any exception in this step, including one from the TSA validator, marks the
            // timestamp row failed with the exception's message.
            hasError = true;
            worker.ReportProgress(0,new object[]{2,1,ex.Message});            
        }

        // This final report carries no state object, so the progress handler ignores it.
        worker.ReportProgress(100);

    }

    /// <summary>
    /// Cập nhật kết quả từng bước kiểm tra chữ ký lên form
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="System.ComponentModel.ProgressChangedEventArgs"/> instance containing the event data.</param>
    private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e){
        // Reports are object[] {step, phase, message}. Step 0 is the signature, 1 the certificate,
        // 2 the timestamp and 3 fatal. Phase 0 starts a step and phase 1 ends it, and an empty
        // message means success. Reports with no state are ignored.
        if(e.UserState != null) {
            object[] state = (object[])e.UserState;
            int step = (int)state[0];
            int phase = (int)state[1];
            string message = (string)state[2];

            // Fatal reports are skipped here because the completion handler draws the failure from
            // e.Result.
            if (step == 3) {
                return;
            }

            // Đang xử lý
            if (step == 0 && phase == 0) {
                // Phase 0 shows the loading image and an in-progress text; every phase 0 report
                // DoWork sends has an empty message.
                if(message == ""){
                    signatureResultIcon.Visible                  = true;
                    signatureResultIcon.Image = (Image)CryptoLib02.Properties.Resources.loading2;
                    signatureResultLabel.Text                         = StringTable.Get(21361);
                    signatureResultLabel.Visible                  = true;
                    return;
                }
            }

            if (step == 1 && phase == 0 && message == "") {
                certificateResultIcon.Image = (Image)CryptoLib02.Properties.Resources.loading2;
                certificateResultIcon.Visible = true;
                certificateResultLabel.Text = StringTable.Get(21448);
                certificateResultLabel.Visible = true;
                return;
            }

            if (step == 2 && phase == 0) {
                if (message == ""){
                    timestampResultIcon.Visible                  = true;
                    timestampResultLabel.Visible                  = true;
                    timestampResultIcon.Image = (Image)CryptoLib02.Properties.Resources.loading2;
                    timestampResultLabel.Text                         = StringTable.Get(21513);
                    return;
                }
            }

            // Đã xử lý thành công

            if (step == 0 && phase == 1) {
                // Phase 1 with an empty message gives the row the ok image and a pass text.
                if (message == "") {
                    signatureResultIcon.Visible = true;
                    signatureResultIcon.Image = (Image)CryptoLib02.Properties.Resources.ok16;
                    signatureResultLabel.Text = StringTable.Get(21624);
                    return;
                }
            }

            if (step == 1 && phase == 1) {
                if (message == "") {
                    certificateResultIcon.Visible = true;
                    certificateResultIcon.Image = (Image)CryptoLib02.Properties.Resources.ok16;
                    certificateResultLabel.Text = StringTable.Get(21677);
                    return;
                }
            }

            if (step == 2 && phase == 1 && message == "") {
                timestampResultIcon.Visible = true;
                timestampResultIcon.Image = (Image)CryptoLib02.Properties.Resources.ok16;
                timestampResultLabel.Text = StringTable.Get(21724);
                return;
            }

            // Xử lý không thành công.
            if (step == 0 && phase == 1) {
                // Phase 1 with a message gives the row the alert image, and the message itself
                // replaces the text.
                if (message != "") {
                    signatureResultIcon.Visible = true;
                    signatureResultIcon.Image = (Image)CryptoLib02.Properties.Resources.alert2;
                    signatureResultLabel.Text = message;
                    return;
                }
            }

            if (step == 1 && phase == 1 && message != "") {
                certificateResultIcon.Visible = true;
                certificateResultIcon.Image = (Image)CryptoLib02.Properties.Resources.alert2;
                certificateResultLabel.Text = message;
                return;
            }

            if (step == 2 && phase == 1 && message != "") {
                timestampResultIcon.Visible = true;
                timestampResultIcon.Image = (Image)CryptoLib02.Properties.Resources.alert2;
                timestampResultLabel.Text = message;
            }
        }
    }

    /// <summary>
    /// Xử lý sự kiện sau khi kiểm tra chữ ký xong
    /// </summary>
    private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e){
        // Reading e.Result throws if DoWork ended with an unhandled exception; the catch below
        // only logs it, leaving the rows as they were.
        try {
            if(e.Result!=null){

                // A non-null Result means a fatal parse failure. Every row and the status show
                // that message, the detail fields get placeholder text, an error box is shown and
                // the form closes.
                signatureResultIcon.Visible                                      = true;
                signatureResultIcon.Image     = (Image)CryptoLib02.Properties.Resources.alert2;
                signatureResultLabel.Text                                 = (string)e.Result;
                
                certificateResultIcon.Visible                                      = true;
                certificateResultIcon.Image     = (Image)CryptoLib02.Properties.Resources.alert2;
                certificateResultLabel.Text                                 = (string)e.Result;
                certificateResultLabel.Visible                                      = true;

                timestampResultIcon.Visible                                 = true;
                timestampResultIcon.Image = (Image)CryptoLib02.Properties.Resources.alert2;
                timestampResultLabel.Text                         = (string)e.Result;
                timestampResultLabel.Visible                                  = true;                

                statusIcon.Image = (Image)CryptoLib02.Properties.Resources.alert2;
                statusLabel.Text = (string)e.Result;
                statusLabel.Visible = true;
                signingTimeLabel.Text                                     = StringTable.Get(21791);
                signerLink.Text                                     = StringTable.Get(21791);
                resultTimeLabel.Text                                     = StringTable.Get(21791);

                MessageBox.Show((string)e.Result,StringTable.Get(21798), MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            // Display uses the timestamp time when one verified, else the signing time.
            DateTime shownTime = timestampTime == DateTime.MinValue ? signingTime : timestampTime;
            signingTimeLabel.Text = string.Format(StringTable.Get(21829),shownTime.ToString(StringTable.Get(21864)));
            CertificateInfo certificateInfo = new CertificateInfo(signerCertificate);
            signerLink.Tag = certificateInfo;
            signerLink.Text = certificateInfo.ToString();

            // Both a TSA certificate and a time are needed to show the timestamp group. The form
            // grows to MaximumSize to make room, because in the minimum layout the group starts
            // where the bottom-docked button panel sits.
            if(tsaCertificate!=null && timestampTime!=DateTime.MinValue){
                resultTimeLabel.Text = string.Format(StringTable.Get(21911), timestampTime.ToString(StringTable.Get(21864)));                
                timestampGroup.Visible = true;                

                this.Size = MaximumSize;
                this.Invalidate();
                timestampTimeLabel.Text = string.Format(StringTable.Get(21958), timestampTime.ToString(StringTable.Get(21864)));
                certificateInfo = new CertificateInfo(tsaCertificate);
                tsaLink.Text = certificateInfo.ToString();
                tsaLink.Tag = certificateInfo;
            }else{
                // Without a verified timestamp, the result time falls back to the signing time and
                // the form shrinks to MinimumSize.
                resultTimeLabel.Text = string.Format(StringTable.Get(21911), signingTime.ToString(StringTable.Get(21864)));
                timestampGroup.Visible = false;
                this.Size = MinimumSize;
                this.Invalidate();
            }

            // In the overall verdict any error outranks warnings; only a run with neither flag set
            // shows the ok image.
            if(hasError){
                statusIcon.Image = (Image)CryptoLib02.Properties.Resources.alert2;
                statusLabel.Text = StringTable.Get(21995);
            }else if (hasWarning){
                statusIcon.Image = (Image)CryptoLib02.Properties.Resources.alert2;
                statusLabel.Text = StringTable.Get(22036);
            }else{
                statusIcon.Image = (Image)CryptoLib02.Properties.Resources.ok16;
                statusLabel.Text = StringTable.Get(22107);
            }
        
        }catch(Exception ex){
            ErrorLogger.Log(ex);
        }
        finally{
            // Resets the wait cursor set in Form_Shown, whether or not the display code succeeded.
            Cursor = Cursors.Default;
        }

    }

    /// <summary>
    /// Xử lý sự kiện FormShouwn, Tạo và thực hiện luồng xử lý kiểm tra chữ ký
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
    private void Form_Shown(object sender, EventArgs e){
        // Runs on Shown rather than Load, so the dialog and its loading indicators are painted
        // before the worker starts.
        this.TopMost = true;
        Cursor = Cursors.WaitCursor;
        statusIcon.Image = (Image)CryptoLib02.Properties.Resources.loading2;
        statusLabel.Text           = StringTable.Get(22136);
        signingTimeLabel.Text           = StringTable.Get(22183);
        signerLink.Text           = StringTable.Get(22244);

        // Bat dau kiem tra
        worker.RunWorkerAsync();
        
    }

    /// <summary>
    /// Click vào liên kết để xem thông tin chứng thư
    /// </summary>
    private void SignerLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e){
        try {
            // Tag holds a CertificateInfo only after a successful run. Before that the cast yields
            // null, the call throws, and the empty catch makes the click do nothing.
            X509Certificate2UI.DisplayCertificate(((sender as LinkLabel).Tag as CertificateInfo).Certificate, this.Handle);                
        } catch { }
    }

    /// <summary>
    /// Click vào để xem thông tin chữ ký thời gian
    /// </summary>
    private void TsaLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e){
        try {
            // Same as the signer link, but shows the TSA certificate stored in tsaLink.Tag.
            X509Certificate2UI.DisplayCertificate(((sender as LinkLabel).Tag as CertificateInfo).Certificate, this.Handle);                
        } catch { }
    }

    /// <summary>
    /// Xử lý sự kiện nút đồng ý
    /// </summary>
    private void OkButton_Click(object sender, EventArgs e){
        Close();
    }

    #region Xu li control tren form
    /// <summary>
    /// Releases the unmanaged resources used by the <see cref="T:System.Windows.Forms.Control"/> and its child controls and optionally releases the managed resources.
    /// </summary>
    /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing){
        // Releases the designer components only on explicit disposal; the base call disposes the
        // child controls.
        if(disposing && components != null) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the dialog's controls. The timestamp group starts hidden below the result group, and
    /// MinimumSize and MaximumSize are the two sizes the completion handler switches between.
    /// </summary>
    private void InitializeComponent(){
        ComponentResourceManager resources = new ComponentResourceManager(typeof(VerifierForm));
        this.signerGroup = new GroupBox();
        this.signerLink = new LinkLabel();
        this.statusIcon = new PictureBox();
        this.signerCaptionLabel = new Label();
        this.signingTimeLabel = new Label();
        this.statusLabel = new Label();
        this.buttonPanel = new Panel();
        this.okButton = new Button();
        this.timestampGroup = new GroupBox();
        this.tsaLink = new LinkLabel();
        this.tsaCaptionLabel = new Label();
        this.timestampTimeLabel = new Label();
        this.resultGroup = new GroupBox();
        this.timestampResultIcon = new PictureBox();
        this.certificateResultIcon = new PictureBox();
        this.signatureResultIcon = new PictureBox();
        this.resultTimeLabel = new Label();
        this.timestampResultLabel = new Label();
        this.certificateResultLabel = new Label();
        this.signatureResultLabel = new Label();
        this.signerGroup.SuspendLayout();
        ((ISupportInitialize)this.statusIcon).BeginInit();
        this.buttonPanel.SuspendLayout();
        this.timestampGroup.SuspendLayout();
        this.resultGroup.SuspendLayout();
        ((ISupportInitialize)this.timestampResultIcon).BeginInit();
        ((ISupportInitialize)this.certificateResultIcon).BeginInit();
        ((ISupportInitialize)this.signatureResultIcon).BeginInit();
        this.SuspendLayout();
        // 
        // signerGroup
        // 
        this.signerGroup.Controls.Add(this.signerLink);
        this.signerGroup.Controls.Add(this.statusIcon);
        this.signerGroup.Controls.Add(this.signerCaptionLabel);
        this.signerGroup.Controls.Add(this.signingTimeLabel);
        this.signerGroup.Controls.Add(this.statusLabel);
        this.signerGroup.Location = new Point(12, 12);
        this.signerGroup.Name = StringTable.Get(15139);
        this.signerGroup.Size = new Size(386, 104);
        this.signerGroup.TabIndex = 1;
        this.signerGroup.TabStop = false;
        this.signerGroup.Text = StringTable.Get(22277);
        // 
        // signerLink
        // 
        this.signerLink.ActiveLinkColor = Color.FromArgb(64, 0, 0);
        this.signerLink.AutoEllipsis = true;
        this.signerLink.Font = new Font(StringTable.Get(15098), 8.25f, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
        this.signerLink.LinkColor = Color.FromArgb(64, 0, 0);
        this.signerLink.Location = new Point(148, 77);
        this.signerLink.Name = StringTable.Get(22310);
        this.signerLink.Size = new Size(229, 13);
        this.signerLink.TabIndex = 1;
        this.signerLink.TabStop = true;
        this.signerLink.Text = StringTable.Get(22244);
        this.signerLink.VisitedLinkColor = Color.FromArgb(64, 0, 0);
        this.signerLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.SignerLink_LinkClicked);
        // 
        // statusIcon
        // 
        this.statusIcon.Image = (Image)CryptoLib02.Properties.Resources.loading2;
        this.statusIcon.Location = new Point(13, 19);
        this.statusIcon.Name = StringTable.Get(22339);
        this.statusIcon.Size = new Size(45, 45);
        this.statusIcon.SizeMode = PictureBoxSizeMode.Zoom;
        this.statusIcon.TabIndex = 1;
        this.statusIcon.TabStop = false;
        // 
        // signerCaptionLabel
        // 
        this.signerCaptionLabel.AutoSize = true;
        this.signerCaptionLabel.Location = new Point(75, 77);
        this.signerCaptionLabel.Name = StringTable.Get(22364);
        this.signerCaptionLabel.Size = new Size(67, 13);
        this.signerCaptionLabel.TabIndex = 0;
        this.signerCaptionLabel.Text = StringTable.Get(22381);
        // 
        // signingTimeLabel
        // 
        this.signingTimeLabel.AutoSize = true;
        this.signingTimeLabel.Location = new Point(75, 50);
        this.signingTimeLabel.Name = StringTable.Get(22406);
        this.signingTimeLabel.Size = new Size(151, 13);
        this.signingTimeLabel.TabIndex = 0;
        this.signingTimeLabel.Text = StringTable.Get(22183);
        // 
        // statusLabel
        // 
        this.statusLabel.Location = new Point(75, 19);
        this.statusLabel.Name = StringTable.Get(22433);
        this.statusLabel.Size = new Size(305, 28);
        this.statusLabel.TabIndex = 0;
        this.statusLabel.Text = StringTable.Get(22136);
        // 
        // buttonPanel
        // 
        this.buttonPanel.Controls.Add(this.okButton);
        this.buttonPanel.Dock = DockStyle.Bottom;
        this.buttonPanel.Location = new Point(0, 273);
        this.buttonPanel.Name = StringTable.Get(15379);
        this.buttonPanel.Size = new Size(414, 48);
        this.buttonPanel.TabIndex = 7;
        // 
        // okButton
        // 
        this.okButton.Location = new Point(316, 12);
        this.okButton.Name = StringTable.Get(15775);
        this.okButton.Size = new Size(80, 26);
        this.okButton.TabIndex = 2;
        this.okButton.Text = StringTable.Get(15792);
        this.okButton.UseVisualStyleBackColor = true;
        this.okButton.Click += new EventHandler(this.OkButton_Click);
        // 
        // timestampGroup
        // 
        this.timestampGroup.Controls.Add(this.tsaLink);
        this.timestampGroup.Controls.Add(this.tsaCaptionLabel);
        this.timestampGroup.Controls.Add(this.timestampTimeLabel);
        this.timestampGroup.Location = new Point(12, 271);
        this.timestampGroup.Name = StringTable.Get(22466);
        this.timestampGroup.Size = new Size(386, 100);
        this.timestampGroup.TabIndex = 6;
        this.timestampGroup.TabStop = false;
        this.timestampGroup.Text = StringTable.Get(22485);
        this.timestampGroup.Visible = false;
        // 
        // tsaLink
        // 
        this.tsaLink.ActiveLinkColor = Color.FromArgb(64, 0, 0);
        this.tsaLink.AutoSize = true;
        this.tsaLink.Font = new Font(StringTable.Get(15098), 9f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
        this.tsaLink.LinkColor = Color.FromArgb(64, 0, 0);
        this.tsaLink.Location = new Point(87, 70);
        this.tsaLink.Name = StringTable.Get(22532);
        this.tsaLink.Size = new Size(175, 15);
        this.tsaLink.TabIndex = 1;
        this.tsaLink.TabStop = true;
        this.tsaLink.Text = StringTable.Get(22555);
        this.tsaLink.VisitedLinkColor = Color.FromArgb(64, 0, 0);
        this.tsaLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.TsaLink_LinkClicked);
        // 
        // tsaCaptionLabel
        // 
        this.tsaCaptionLabel.AutoSize = true;
        this.tsaCaptionLabel.Location = new Point(53, 52);
        this.tsaCaptionLabel.Name = StringTable.Get(15881);
        this.tsaCaptionLabel.Size = new Size(201, 13);
        this.tsaCaptionLabel.TabIndex = 0;
        this.tsaCaptionLabel.Text = StringTable.Get(22606);
        // 
        // timestampTimeLabel
        // 
        this.timestampTimeLabel.AutoSize = true;
        this.timestampTimeLabel.Location = new Point(53, 25);
        this.timestampTimeLabel.Name = StringTable.Get(22685);
        this.timestampTimeLabel.Size = new Size(228, 13);
        this.timestampTimeLabel.TabIndex = 0;
        this.timestampTimeLabel.Text = StringTable.Get(22716);
        // 
        // resultGroup
        // 
        this.resultGroup.Controls.Add(this.timestampResultIcon);
        this.resultGroup.Controls.Add(this.certificateResultIcon);
        this.resultGroup.Controls.Add(this.signatureResultIcon);
        this.resultGroup.Controls.Add(this.resultTimeLabel);
        this.resultGroup.Controls.Add(this.timestampResultLabel);
        this.resultGroup.Controls.Add(this.certificateResultLabel);
        this.resultGroup.Controls.Add(this.signatureResultLabel);
        this.resultGroup.Location = new Point(12, 122);
        this.resultGroup.Name = StringTable.Get(22803);
        this.resultGroup.Size = new Size(386, 143);
        this.resultGroup.TabIndex = 5;
        this.resultGroup.TabStop = false;
        this.resultGroup.Text = StringTable.Get(22822);
        // 
        // timestampResultIcon
        // 
        this.timestampResultIcon.Image = (Image)CryptoLib02.Properties.Resources.ok16;
        this.timestampResultIcon.Location = new Point(13, 86);
        this.timestampResultIcon.Name = StringTable.Get(22857);
        this.timestampResultIcon.Size = new Size(24, 23);
        this.timestampResultIcon.SizeMode = PictureBoxSizeMode.Zoom;
        this.timestampResultIcon.TabIndex = 1;
        this.timestampResultIcon.TabStop = false;
        this.timestampResultIcon.Visible = false;
        // 
        // certificateResultIcon
        // 
        this.certificateResultIcon.Image = (Image)CryptoLib02.Properties.Resources.ok16;
        this.certificateResultIcon.Location = new Point(13, 54);
        this.certificateResultIcon.Name = StringTable.Get(22890);
        this.certificateResultIcon.Size = new Size(24, 23);
        this.certificateResultIcon.SizeMode = PictureBoxSizeMode.Zoom;
        this.certificateResultIcon.TabIndex = 1;
        this.certificateResultIcon.TabStop = false;
        this.certificateResultIcon.Visible = false;
        // 
        // signatureResultIcon
        // 
        this.signatureResultIcon.Image = (Image)CryptoLib02.Properties.Resources.loading2;
        this.signatureResultIcon.Location = new Point(13, 22);
        this.signatureResultIcon.Name = StringTable.Get(22929);
        this.signatureResultIcon.Size = new Size(24, 23);
        this.signatureResultIcon.SizeMode = PictureBoxSizeMode.Zoom;
        this.signatureResultIcon.TabIndex = 1;
        this.signatureResultIcon.TabStop = false;
        this.signatureResultIcon.Visible = false;
        // 
        // resultTimeLabel
        // 
        this.resultTimeLabel.AutoSize = true;
        this.resultTimeLabel.Location = new Point(53, 119);
        this.resultTimeLabel.Name = StringTable.Get(22962);
        this.resultTimeLabel.Size = new Size(177, 13);
        this.resultTimeLabel.TabIndex = 0;
        this.resultTimeLabel.Text = StringTable.Get(22991);
        // 
        // timestampResultLabel
        // 
        this.timestampResultLabel.Location = new Point(53, 88);
        this.timestampResultLabel.Name = StringTable.Get(23064);
        this.timestampResultLabel.Size = new Size(321, 28);
        this.timestampResultLabel.TabIndex = 0;
        this.timestampResultLabel.Text = StringTable.Get(23085);
        this.timestampResultLabel.Visible = false;
        // 
        // certificateResultLabel
        // 
        this.certificateResultLabel.Location = new Point(53, 58);
        this.certificateResultLabel.Name = StringTable.Get(23176);
        this.certificateResultLabel.Size = new Size(324, 28);
        this.certificateResultLabel.TabIndex = 0;
        this.certificateResultLabel.Text = StringTable.Get(23195);
        this.certificateResultLabel.Visible = false;
        // 
        // signatureResultLabel
        // 
        this.signatureResultLabel.Location = new Point(53, 26);
        this.signatureResultLabel.Name = StringTable.Get(23240);
        this.signatureResultLabel.Size = new Size(327, 28);
        this.signatureResultLabel.TabIndex = 0;
        this.signatureResultLabel.Text = StringTable.Get(23259);
        this.signatureResultLabel.Visible = false;
        // 
        // VerifierForm
        // 
        this.AutoScaleDimensions = new SizeF(6f, 13f);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.ClientSize = new Size(414, 321);
        this.Controls.Add(this.buttonPanel);
        this.Controls.Add(this.timestampGroup);
        this.Controls.Add(this.resultGroup);
        this.Controls.Add(this.signerGroup);
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.Icon = (Icon)(resources.GetObject(StringTable.Get(15980)));
        this.MaximizeBox = false;
        this.MaximumSize = new Size(430, 466);
        this.MinimizeBox = false;
        this.MinimumSize = new Size(430, 360);
        this.Name = StringTable.Get(23310);
        this.StartPosition = FormStartPosition.CenterScreen;
        this.Text = StringTable.Get(23335);
        this.TopMost = true;
        this.Shown += new EventHandler(this.Form_Shown);
        this.signerGroup.ResumeLayout(false);
        this.signerGroup.PerformLayout();
        ((ISupportInitialize)this.statusIcon).EndInit();
        this.buttonPanel.ResumeLayout(false);
        this.timestampGroup.ResumeLayout(false);
        this.timestampGroup.PerformLayout();
        this.resultGroup.ResumeLayout(false);
        this.resultGroup.PerformLayout();
        ((ISupportInitialize)this.timestampResultIcon).EndInit();
        ((ISupportInitialize)this.certificateResultIcon).EndInit();
        ((ISupportInitialize)this.signatureResultIcon).EndInit();
        this.ResumeLayout(false);
    }
    #endregion
 }
}
