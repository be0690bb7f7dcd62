/*
 * Verifies one named signature field of a PDF on a background thread and reports each stage's
 * outcome through events. Start attaches the handlers and runs DoWork on a BackgroundWorker.
 * DoWork opens the file with iTextSharp, checks the signature's integrity and coverage, validates
 * the signer certificate at the signing or timestamp time, then checks the embedded timestamp
 * token and its authority's certificate. Each stage sends a StageChangedArgs when it begins and a
 * StageResultArgs when it ends, both as the progress UserState, and ORs its result into Status
 * while filling Details. When the run completes, the handlers are detached and Completed is passed
 * on to the caller.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509.Store;

namespace PdfSigning
{
    #region ProgressChanged Event
    /// <summary>
    /// Progress payload announcing that a stage has started; SignatureVerifier sends one before
    /// each stage's result.
    /// </summary>
    internal class StageChangedArgs : EventArgs
    {
        private VerificationStage _stage;

        public StageChangedArgs(VerificationStage stage)
        {
            this._stage = stage;
        }
        public VerificationStage Stage
        {
            get { return this._stage; }
        }
    }

    /// <summary>
    /// Progress payload carrying a stage's outcome and a localized reason. Message is empty when
    /// the two-argument constructor is used, but can be null from the three-argument one, because
    /// DoWork passes a null reason for a successful stage or for PartialCoverage.
    /// </summary>
    internal class StageResultArgs : EventArgs
    {
        private VerificationStage _stage;
        private Options _result;
        private string _message;

        public StageResultArgs(VerificationStage stage, Options result)
        {
            this._stage = stage;
            this._result = result;
            this._message = "";
        }

        public StageResultArgs(VerificationStage stage, Options result, string message)
        {
            this._stage = stage;
            this._result = result;
            this._message = message;
        }
        public VerificationStage Stage
        {
            get { return this._stage; }
        }

        public Options Result
        {
            get { return this._result; }
        }

        public string Message
        {
            get { return this._message; }
        }
    }
    #endregion

    /// <summary>
    /// One BackgroundWorker is created per verifier and reused across runs. DoWork reads
    /// CheckRevocation, ExtraPaths, Proxy and FieldName when it runs, so set them before calling
    /// Start.
    /// </summary>
    internal class SignatureVerifier
    {
        #region Worker-Event
        /// <summary>
        /// Its DoWork, ProgressChanged and RunWorkerCompleted handlers are attached by Start and
        /// detached in worker_OnCompleted.
        /// </summary>
        private BackgroundWorker worker = null;
        /// <summary>
        /// Raised with this verifier as sender. e.UserState is either a StageChangedArgs or a
        /// StageResultArgs, and ProgressPercentage is always 0.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged = null;
        public event RunWorkerCompletedEventHandler Completed = null;

        private string fileName;
        private string signatureName;
        private FileRecord details;
        private bool _checkRevocation;
        private string[] _extraPaths;
        private WebProxy _proxy;
        /// <summary>
        /// Results of all stages combined with bitwise OR, so a flag set by any stage stays set. It
        /// is replaced outright by Aborted if an unexpected exception ends the run.
        /// </summary>
        private Options status;

        public bool CheckRevocation
        {
            get { return _checkRevocation; }
            set { _checkRevocation = value; }
        }

        public string[] ExtraPaths
        {
            get { return _extraPaths; }
            set { _extraPaths = value; }
        }

        public FileRecord Details
        {
            get { return this.details; }
        }

        public Options Status
        {
            get { return status; }
        }

        public WebProxy Proxy
        {
            get { return _proxy; }
            set { _proxy = value; }
        }

        public string FieldName
        {
            get { return signatureName; }
            set { signatureName = value; }
        }

        /// <summary>
        /// Create a verifier
        /// </summary>
        public SignatureVerifier(string fileName, string signatureName)
        {
            this.fileName = fileName;
            this.signatureName = signatureName;
            this.worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
        }
        
        private void DoWork(object sender, DoWorkEventArgs e)
        {
            // Both outputs are reset at the start of every run, so Details and Status describe
            // only the latest verification.
            this.details = default(FileRecord);
            this.status = Options.Valid;
            Options tmpVerifyResult = Options.Valid;
            // Time used for certificate validation. It starts as the signature's own SignDate and
            // is replaced by the timestamp date when a token exists: a signature claiming 10:00
            // with a token at 10:05 is validated at 10:05.
            DateTime signDate = DateTime.MinValue;
            PdfReader reader = null;
            try
            {
                reader = new PdfReader(this.fileName);
                AcroFields fields = reader.AcroFields;
                // FileName receives the signature field name, not the file path.
                details.FileName = signatureName;

                PdfPKCS7 pkcs7 = null;
                TimeStampToken timestampToken = null;
                string reason = null;

                // Only the first position of the field is used. If the lookup yields no position,
                // the exception drops to the outer catch and the run ends as Aborted.
                AcroFields.FieldPosition fieldPosition = fields.GetFieldPositions(signatureName)[0];
                details.Region = new Rectangle((int)fieldPosition.position.Left, (int)fieldPosition.position.Top, (int)fieldPosition.position.Width, (int)fieldPosition.position.Height);
                // Length holds the page number of that field position.
                details.Length = fieldPosition.page;
                details.CoversWholeDocument = fields.SignatureCoversWholeDocument(signatureName);

                //Step 1: Thông tin chứng thư số đã sử dụng để ký
                worker.ReportProgress(0, new StageChangedArgs(VerificationStage.Begin));
                pkcs7 = fields.VerifySignature(signatureName);
                details.IsDocumentTimestamp = pkcs7.IsTsp;
                details.SignDate = pkcs7.SignDate;
                signDate = details.SignDate;
                details.SignerCertificate = pkcs7.SigningCertificate.GetEncoded();
                timestampToken = pkcs7.TimeStampToken;

                if (timestampToken != null)
                {
                    // The token time is converted to local time, and that converted value becomes
                    // the validation time.
                    details.TimestampDate = pkcs7.TimeStampDate.ToLocalTime();
                    signDate = details.TimestampDate;
                }

                // Integrity wins over coverage: a signature that fails Verify is reported as
                // Tampered even if it also covers only part of the document. PartialCoverage is
                // reported with no reason text.
                if (!pkcs7.Verify())
                {
                    tmpVerifyResult = Options.Tampered;
                    reason = Localizer.GetString(32669);
                }
                else if (!details.CoversWholeDocument)
                {
                    tmpVerifyResult = Options.PartialCoverage;
                }

                worker.ReportProgress(0, new StageResultArgs(VerificationStage.Begin, tmpVerifyResult, reason));
                // The stage's result is reported before it is merged into status, so listeners see
                // each stage on its own.
                status |= tmpVerifyResult;

                //Step 2: Kiểm tra trạng thái của chứng thư số đã ký đến thời điểm ký văn bản
                worker.ReportProgress(0, new StageChangedArgs(VerificationStage.Validate));
                // Reason and result are reset per stage so that step 1's message is not repeated
                // in step 2's report.
                reason = null;
                tmpVerifyResult = Options.Valid;

                CertificateValidator validator = new CertificateValidator(
                        new X509Certificate2(details.SignerCertificate), 
                        signDate, true, false, null);
                validator.ExtraCrlPaths = _extraPaths;
                validator.CheckRevocation = _checkRevocation;
                // OCSP is off for the signer check, and the timestamp authority check below uses
                // the same settings.
                validator.UseOcsp = false;
                validator.Proxy = _proxy;

                try
                {
                    // Revocation, validity-period, untrusted-root and chain-building codes become
                    // ChainFailed. CRL problems and an unknown OCSP status become Errored, and an
                    // unchecked revocation becomes Indeterminate. Any code not listed leaves the
                    // result Valid.
                    switch (validator.Validate())
                    {
                        case CertificateValidator.CertificateRevoked:
                            tmpVerifyResult = Options.ChainFailed;
                            reason = Localizer.GetString(13434);
                            break;
                        case CertificateValidator.StatusExpired:
                            tmpVerifyResult = Options.ChainFailed;
                            reason = Localizer.GetString(13487);
                            break;
                        case CertificateValidator.StatusNotYetValid:
                            tmpVerifyResult = Options.ChainFailed;
                            reason = Localizer.GetString(13550);
                            break;
                        case CertificateValidator.IntermediateRevoked:
                            tmpVerifyResult = Options.ChainFailed;
                            reason = Localizer.GetString(13686);
                            break;
                        case CertificateValidator.RootNotTrusted:
                            tmpVerifyResult = Options.ChainFailed;
                            reason = Localizer.GetString(14092);
                            break;
                        case CertificateValidator.ChainBuildFailed:
                            tmpVerifyResult = Options.ChainFailed;
                            reason = Localizer.GetString(13745);
                            break;
                        case CertificateValidator.CrlDownloadFailed:
                            tmpVerifyResult = Options.Errored;
                            reason = Localizer.GetString(39521);
                            break;
                        case CertificateValidator.CrlNotValid:
                            tmpVerifyResult = Options.Errored;
                            reason = Localizer.GetString(39592);
                            break;
                        case CertificateValidator.NoCrlUrl:
                            tmpVerifyResult = Options.Errored;
                            reason = Localizer.GetString(39661);
                            break;
                        case CertificateValidator.OcspStatusUnknown:
                            tmpVerifyResult = Options.Errored;
                            reason = Localizer.GetString(14021);
                            break;
                        case CertificateValidator.RevocationNotChecked:
                            tmpVerifyResult = Options.Indeterminate;
                            reason = Localizer.GetString(39788);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // An exception thrown by Validate is reported as Errored for this stage, with
                    // the exception text appended to a fixed prefix, instead of aborting the whole
                    // run.
                    tmpVerifyResult = Options.Errored;
                    reason = Localizer.GetString(39895) + ex.Message;
                }

                worker.ReportProgress(0, new StageResultArgs(VerificationStage.Validate, tmpVerifyResult, reason));
                // Chain results are merged after being reported, mirroring step 1.
                status |= tmpVerifyResult;

                //Step 3: Kiểm tra trạng thái chứng thư số tại thời điểm ký đối với Timestamps
                worker.ReportProgress(0, new StageChangedArgs(VerificationStage.Finish));

                try
                {
                    // Reset inside the try so that the catch below can tell whether a result was
                    // already chosen before an exception.
                    reason = null;
                    tmpVerifyResult = Options.Valid;

                    if (timestampToken != null)
                    {
                        // Signer infos and certificates both come from the token's own CMS
                        // structure; the signer's certificate is looked up in that collection.
                        ICollection signers = timestampToken.ToCmsSignedData().GetSignerInfos().GetSigners();
                        IX509Store x509Certs = timestampToken.GetCertificates("Collection");
                        IEnumerator enumerator = signers.GetEnumerator();
                        try
                        {
                            // Only the first signer is really checked: it either verifies and
                            // breaks out of the loop, or sets SignerMismatch and throws.
                            while (enumerator.MoveNext())
                            {
                                SignerInformation signer = (SignerInformation)enumerator.Current;
                                Org.BouncyCastle.X509.X509Certificate certificate = SignerCertificateFinder.GetCertificate(signer, x509Certs);
                                // Stored before verification, so Details holds the TSA certificate
                                // even when its signature does not match.
                                details.TsaCertificate = certificate.GetEncoded();
                                if (signer.Verify(certificate))
                                {
                                    break;
                                }
                                tmpVerifyResult = Options.SignerMismatch;
                                reason = Localizer.GetString(33319);
                                // Throwing ends step 3 early. The catch below keeps
                                // SignerMismatch, because it only overwrites a result that is
                                // still Valid.
                                throw new Exception();
                            }
                        }
                        finally
                        {
                            // Disposes the enumerator the same way a foreach loop would, whether
                            // the loop breaks or throws.
                            IDisposable disposable = enumerator as IDisposable;
                            if (disposable != null)
                            {
                                disposable.Dispose();
                            }
                        }

                        // If it is not a pure TSA mode
                        if (!pkcs7.IsTsp)
                        {
                            // If time-stamp token Imprint does not match ...
                            if (!pkcs7.VerifyTimestampImprint())
                            {
                                // The token's message imprint does not match this signature, so
                                // the token does not belong to it. The throw skips the TSA chain
                                // check, and SignerMismatch survives the catch.
                                tmpVerifyResult = Options.SignerMismatch;
                                reason = Localizer.GetString(33319);
                                throw new Exception(reason);
                            }

                            // Get timestamp certificate for verifying
                            validator = new CertificateValidator(
                                new X509Certificate2(details.TsaCertificate),
                                signDate, true, false, null);
                            // The TSA certificate is checked with the same settings as the signer
                            // certificate. signDate here already equals the timestamp date.
                            validator.ExtraCrlPaths = _extraPaths;
                            validator.Proxy = _proxy;
                            validator.CheckRevocation = _checkRevocation;
                            validator.UseOcsp = false;

                            try
                            {
                                // The same validator codes map to timestamp-specific results. The
                                // CRL-related codes and RevocationNotChecked use message ids
                                // different from step 2; the others share step 2's messages.
                                switch (validator.Validate())
                                {
                                    case CertificateValidator.CertificateRevoked:
                                        tmpVerifyResult = Options.TimestampFailed;
                                        reason = Localizer.GetString(13434);
                                        break;
                                    case CertificateValidator.StatusExpired:
                                        tmpVerifyResult = Options.TimestampFailed;
                                        reason = Localizer.GetString(13487);
                                        break;
                                    case CertificateValidator.StatusNotYetValid:
                                        tmpVerifyResult = Options.TimestampFailed;
                                        reason = Localizer.GetString(13550);
                                        break;
                                    case CertificateValidator.IntermediateRevoked:
                                        tmpVerifyResult = Options.TimestampFailed;
                                        reason = Localizer.GetString(13686);
                                        break;
                                    case CertificateValidator.RootNotTrusted:
                                        tmpVerifyResult = Options.TimestampFailed;
                                        reason = Localizer.GetString(14092);
                                        break;
                                    case CertificateValidator.ChainBuildFailed:
                                        tmpVerifyResult = Options.TimestampFailed;
                                        reason = Localizer.GetString(13745);
                                        break;
                                    case CertificateValidator.CrlDownloadFailed:
                                        tmpVerifyResult = Options.TimestampErrored;
                                        reason = Localizer.GetString(13609);
                                        break;
                                    case CertificateValidator.CrlNotValid:
                                        tmpVerifyResult = Options.TimestampErrored;
                                        reason = Localizer.GetString(13812);
                                        break;
                                    case CertificateValidator.NoCrlUrl:
                                        tmpVerifyResult = Options.TimestampErrored;
                                        reason = Localizer.GetString(13887);
                                        break;
                                    case CertificateValidator.OcspStatusUnknown:
                                        tmpVerifyResult = Options.TimestampErrored;
                                        reason = Localizer.GetString(14021);
                                        break;
                                    case CertificateValidator.RevocationNotChecked:
                                        tmpVerifyResult = Options.TimestampIndeterminate;
                                        reason = Localizer.GetString(39906);
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // As in step 2, a validator exception becomes a stage result
                                // rather than aborting the run.
                                tmpVerifyResult = Options.TimestampErrored;
                                reason = Localizer.GetString(39895) + ex.Message;
                            }
                        }
                    }
                    else
                    {
                        // Without a token, step 2 has already validated the signer certificate at
                        // the signature's own claimed date, and this stage reports NoTimestamp.
                        tmpVerifyResult = Options.NoTimestamp;
                        reason = Localizer.GetString(40060);
                        // Pauses the worker thread for 100 ms before this stage's result is
                        // reported.
                        Thread.Sleep(100);
                    }
                }
                catch (Exception ex)
                {
                    // A result set before the throw is kept: after an imprint mismatch,
                    // tmpVerifyResult is already SignerMismatch and stays so. Only an unexpected
                    // exception while the result is still Valid becomes TimestampErrored.
                    if (tmpVerifyResult == Options.Valid)
                    {
                        tmpVerifyResult = Options.TimestampErrored;
                        reason = Localizer.GetString(39895) + ex.Message;
                    }
                }

                worker.ReportProgress(0, new StageResultArgs(VerificationStage.Finish, tmpVerifyResult, reason));
                // After this merge, status holds the flags of all three stages, and the method
                // returns normally.
                status |= tmpVerifyResult;
                return;
            }
            catch (Exception ex)
            {
                // Aborted replaces any flags already merged. The failure is reported under the
                // Begin stage wherever it actually happened.
                status = Options.Aborted;
                worker.ReportProgress(0, new StageResultArgs(VerificationStage.Begin, Options.Aborted, string.Format(Localizer.GetString(40123), ex.Message)));
                return;
            }
            finally
            {
                // The reader is closed on every path, including an aborted run.
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Forwards worker progress with the verifier as sender. BackgroundWorker raises this
        /// through the synchronization context that was current when RunWorkerAsync was called.
        /// </summary>
        private void worker_OnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressChangedEventHandler handler = this.ProgressChanged;
            if (null != handler) handler.Invoke(this, e);
        }

        private void worker_OnCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Detaching here lets the next Start attach the handlers again without each event
            // firing twice.
            this.worker.DoWork -= new DoWorkEventHandler(this.DoWork);
            this.worker.ProgressChanged -= new ProgressChangedEventHandler(this.worker_OnProgressChanged);
            this.worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(this.worker_OnCompleted);
            
            // By the time Completed fires, Details and Status hold the final values for this run.
            RunWorkerCompletedEventHandler handler = this.Completed;
            if (null != handler) handler.Invoke(this, e);
        }

        /// <summary>
        /// Start to verify
        /// </summary>
        public void Start()
        {
            // A call made while a run is in progress, or while cancellation is pending, is
            // ignored.
            if (this.worker.IsBusy || this.worker.CancellationPending) return;
            this.worker.DoWork += new DoWorkEventHandler(this.DoWork);
            this.worker.ProgressChanged += new ProgressChangedEventHandler(this.worker_OnProgressChanged);
            this.worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.worker_OnCompleted);
            // DoWork runs on a thread-pool thread. Progress and completion come back through the
            // two forwarding handlers above.
            this.worker.RunWorkerAsync();
        }
        #endregion
    }
}
