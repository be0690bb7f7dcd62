/*
 * Decides whether a signing certificate is usable at a set time and returns one of the integer
 * codes declared below. Validate runs three stages in order and stops at the first non-zero
 * result: the validity period, then a chain build against CA certificates bundled as resources,
 * then, if enabled, revocation through OCSP or through CRLs cached in a per-user folder. Only
 * BuildChain fills the chain field, so the revocation stage depends on it running first.
 * IsIssuedByTrustedRoot is a separate static check that looks for one fixed root thumbprint.
 */
using System;

namespace PdfSigning
{
	internal class CertificateValidator
	{
		/// <summary>
		/// Validate's results. 0 means every stage that ran passed, and RevocationNotChecked is
		/// returned when the chain is good but revocation checking is off.
		/// </summary>
		public const int StatusValid = 0;

		public const int StatusExpired = 1;

		public const int StatusNotYetValid = 2;

		public const int ChainBuildFailed = 3;

		public const int RootNotTrusted = 4;

		public const int NoCrlUrl = 5;

		public const int CrlDownloadFailed = 6;

		public const int RevocationNotChecked = 7;

		public const int CertificateRevoked = 8;

		public const int IntermediateRevoked = 9;

		public const int CrlNotValid = 10;

		public const int OcspStatusUnknown = 11;

		/// <summary>
		/// Pause in milliseconds between download attempts that fail.
		/// </summary>
		private const int CrlRetryDelay = 10;

		private System.Security.Cryptography.X509Certificates.X509Certificate2 certificate;

		/// <summary>
		/// BouncyCastle copies of the built chain in X509Chain order, leaf first and root last.
		/// </summary>
		private Org.BouncyCastle.X509.X509Certificate[] chain;

		private System.DateTime validationTime;

		private bool useOcsp;

		private System.Net.WebProxy proxy;

		private string[] extraCrlPaths;

		private bool checkRevocation = true;

		/// <summary>
		/// The proxy is not a constructor argument; set it through Proxy before calling Validate
		/// for it to apply to CRL downloads and OCSP.
		/// </summary>
		public CertificateValidator(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, System.DateTime validationTime, bool checkRevocation = true, bool useOcsp = false, string[] extraCrlPaths = null)
		{
			this.certificate = certificate;
			this.validationTime = validationTime;
			this.checkRevocation = checkRevocation;
			this.useOcsp = useOcsp;
			this.extraCrlPaths = extraCrlPaths;
		}

		public System.Net.WebProxy Proxy
		{
			get
			{
				return this.proxy;
			}
			set
			{
				this.proxy = value;
			}
		}

		public System.DateTime ValidationTime
		{
			get
			{
				return this.validationTime;
			}
			set
			{
				this.validationTime = value;
			}
		}

		public bool CheckRevocation
		{
			get
			{
				return this.checkRevocation;
			}
			set
			{
				this.checkRevocation = value;
			}
		}

		public bool UseOcsp
		{
			get
			{
				return this.useOcsp;
			}
			set
			{
				this.useOcsp = value;
			}
		}

		public string[] ExtraCrlPaths
		{
			get
			{
				return this.extraCrlPaths;
			}
			set
			{
				this.extraCrlPaths = value;
			}
		}

		private static string GetRootThumbprint()
		{
			return "AC770385269EC67C69396D1A336BE23C07806B71";
		}

		/// <summary>
		/// Cached CRLs go into a fixed subfolder of the user's application data. If that folder
		/// cannot be created, the temp folder is used instead.
		/// </summary>
		private string GetCrlFolder()
		{
			string folder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "VELTARA");
			if (!System.IO.Directory.Exists(folder))
			{
				try
				{
					System.IO.Directory.CreateDirectory(folder);
				}
				catch
				{
					folder = System.IO.Path.GetTempPath();
				}
			}
			return folder;
		}

		private int CheckValidityPeriod()
		{
			// X509Certificate2 reports NotAfter and NotBefore in local time, so validationTime
			// should be local too. A time equal to either bound still counts as valid.
			if (this.validationTime.CompareTo(this.certificate.NotAfter) > 0)
			{
				return StatusExpired;
			}
			if (this.validationTime.CompareTo(this.certificate.NotBefore) < 0)
			{
				return StatusNotYetValid;
			}
			return StatusValid;
		}

		private int BuildChain()
		{
			// These certificates go into the policy's extra store so a chain can be built through
			// them even when they are not installed on the machine.
			System.Security.Cryptography.X509Certificates.X509Certificate2 rootCa = new System.Security.Cryptography.X509Certificates.X509Certificate2(CryptoLib02.Properties.Resources.VELTARA_ROOTCA_BIN);
			System.Security.Cryptography.X509Certificates.X509Certificate2 cpCa = new System.Security.Cryptography.X509Certificates.X509Certificate2(CryptoLib02.Properties.Resources.CP_BIN);
			System.Security.Cryptography.X509Certificates.X509Certificate2 btcCa = new System.Security.Cryptography.X509Certificates.X509Certificate2(CryptoLib02.Properties.Resources.BTC_BIN);
			System.Security.Cryptography.X509Certificates.X509Certificate2 micCa = new System.Security.Cryptography.X509Certificates.X509Certificate2(CryptoLib02.Properties.Resources.MIC_BIN);
			System.Security.Cryptography.X509Certificates.X509Certificate2 viettelCa = new System.Security.Cryptography.X509Certificates.X509Certificate2(CryptoLib02.Properties.Resources.VIETTELCA_BIN);
			System.Security.Cryptography.X509Certificates.X509Certificate2 vnptCa = new System.Security.Cryptography.X509Certificates.X509Certificate2(CryptoLib02.Properties.Resources.VNPTCA_BIN);
			System.Security.Cryptography.X509Certificates.X509Certificate2 bkavCa = new System.Security.Cryptography.X509Certificates.X509Certificate2(CryptoLib02.Properties.Resources.BKAVCA_BIN);
			System.Security.Cryptography.X509Certificates.X509Certificate2 fptCa = new System.Security.Cryptography.X509Certificates.X509Certificate2(CryptoLib02.Properties.Resources.FPTCA_BIN);
			System.Security.Cryptography.X509Certificates.X509Certificate2 ca2 = new System.Security.Cryptography.X509Certificates.X509Certificate2(CryptoLib02.Properties.Resources.CA2_BIN);
			System.Security.Cryptography.X509Certificates.X509Certificate2 newtelCa = new System.Security.Cryptography.X509Certificates.X509Certificate2(CryptoLib02.Properties.Resources.NEWTELCA_BIN);
			System.Security.Cryptography.X509Certificates.X509Certificate2 safeCa = new System.Security.Cryptography.X509Certificates.X509Certificate2(CryptoLib02.Properties.Resources.SafeCA_BIN);
			System.Security.Cryptography.X509Certificates.X509Certificate2 smartSignCa = new System.Security.Cryptography.X509Certificates.X509Certificate2(CryptoLib02.Properties.Resources.SMARTSIGN_BIN);
			System.Security.Cryptography.X509Certificates.X509ChainPolicy policy = new System.Security.Cryptography.X509Certificates.X509ChainPolicy();
			policy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
			policy.VerificationTime = this.validationTime;
			// Only the root's absence from the machine's store and wrong usage are let through (no
			// usage is asked for, and some runtimes report a timestamp authority's critical extended
			// key usage as such); an expired link or broken constraints fail the build.
			policy.VerificationFlags = System.Security.Cryptography.X509Certificates.X509VerificationFlags.AllowUnknownCertificateAuthority | System.Security.Cryptography.X509Certificates.X509VerificationFlags.IgnoreWrongUsage;
			policy.ExtraStore.Add(rootCa);
			policy.ExtraStore.Add(cpCa);
			policy.ExtraStore.Add(btcCa);
			policy.ExtraStore.Add(micCa);
			policy.ExtraStore.Add(viettelCa);
			policy.ExtraStore.Add(vnptCa);
			policy.ExtraStore.Add(bkavCa);
			policy.ExtraStore.Add(fptCa);
			policy.ExtraStore.Add(ca2);
			policy.ExtraStore.Add(newtelCa);
			policy.ExtraStore.Add(safeCa);
			policy.ExtraStore.Add(smartSignCa);
			System.Security.Cryptography.X509Certificates.X509Chain x509Chain = new System.Security.Cryptography.X509Certificates.X509Chain();
			x509Chain.ChainPolicy = policy;
			if (!x509Chain.Build(this.certificate))
			{
				return ChainBuildFailed;
			}
			this.chain = new Org.BouncyCastle.X509.X509Certificate[x509Chain.ChainElements.Count];
			Org.BouncyCastle.X509.X509CertificateParser parser = new Org.BouncyCastle.X509.X509CertificateParser();
			int index = 0;
			string rootThumbprint = null;
			// Each element is re-parsed for BouncyCastle, and the thumbprint of the last
			// self-signed element seen is kept as the root.
			while (index < x509Chain.ChainElements.Count)
			{
				Org.BouncyCastle.X509.X509Certificate element = parser.ReadCertificate(x509Chain.ChainElements[index].Certificate.RawData);
				this.chain[index] = element;
				if (CertificateInfo.IsSelfSigned(element))
				{
					rootThumbprint = x509Chain.ChainElements[index].Certificate.Thumbprint;
				}
				index++;
			}
			// Only two of the bundled certificates are accepted as the root. If no element was
			// self-signed, rootThumbprint stays null, neither comparison matches, and the result
			// is RootNotTrusted. The chain field is already filled even in that case.
			if (!rootCa.Thumbprint.Equals(rootThumbprint, System.StringComparison.CurrentCultureIgnoreCase))
			{
				if (!micCa.Thumbprint.Equals(rootThumbprint, System.StringComparison.CurrentCultureIgnoreCase))
				{
					return RootNotTrusted;
				}
			}
			return StatusValid;
		}

		/// <summary>
		/// Valid means the issuer's key verifies the CRL and its next update is not before the
		/// given time. For example, a next update of the 1st checked at the 3rd fails. A null CRL
		/// or a missing next update throws, which also yields false.
		/// </summary>
		private static bool IsCrlValid(Org.BouncyCastle.X509.X509Crl crl, Org.BouncyCastle.X509.X509Certificate issuer, System.DateTime time)
		{
			try
			{
				crl.Verify(issuer.GetPublicKey());
				if (crl.NextUpdate.Value.ToLocalTime() < time)
				{
					throw new System.Exception();
				}
				return true;
			}
			catch
			{
			}
			return false;
		}

		private Org.BouncyCastle.X509.X509Crl LoadCrl(string path)
		{
			// Returns null when the file is missing or cannot be parsed, which the caller treats
			// like a stale CRL. The stream is closed in every case.
			if (System.IO.File.Exists(path))
			{
				Org.BouncyCastle.X509.X509CrlParser parser = new Org.BouncyCastle.X509.X509CrlParser();
				System.IO.FileStream fileStream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
				try
				{
					return parser.ReadCrl(fileStream);
				}
				catch
				{
				}
				finally
				{
					fileStream.Close();
				}
			}
			return null;
		}

		private bool DownloadFile(string url, string filePath)
		{
			bool result = false;
			System.IO.Stream responseStream = null;
			System.IO.Stream fileStream = null;
			System.Net.WebResponse webResponse = null;
			try
			{
				System.Net.WebRequest request = System.Net.WebRequest.Create(url);
				if (this.proxy != null)
				{
					request.Proxy = this.proxy;
				}
				if (request != null)
				{
					// File.Create overwrites any cached copy. The final Read returns 0 and writes
					// nothing, which ends the loop. Any exception is logged and leaves the result
					// false.
					webResponse = request.GetResponse();
					if (webResponse != null)
					{
						responseStream = webResponse.GetResponseStream();
						fileStream = System.IO.File.Create(filePath);
						byte[] buffer = new byte[1024];
						int read;
						do
						{
							read = responseStream.Read(buffer, 0, buffer.Length);
							fileStream.Write(buffer, 0, read);
						}
						while (read > 0);
						result = true;
					}
				}
			}
			catch (System.Exception ex)
			{
				ErrorLogger.Log(ex);
			}
			finally
			{
				if (webResponse != null)
				{
					webResponse.Close();
				}
				if (responseStream != null)
				{
					responseStream.Close();
				}
				if (fileStream != null)
				{
					fileStream.Close();
				}
			}
			return result;
		}

		private int CheckCrl(Org.BouncyCastle.X509.X509Certificate certificate, Org.BouncyCastle.X509.X509Certificate issuer)
		{
			string crlUrl = iTextSharp.text.pdf.security.CertificateUtil.GetCRLURL(certificate);
			if (string.IsNullOrEmpty(crlUrl))
			{
				return NoCrlUrl;
			}
			// The cache file is named after the URL's last segment, so ".../ca.crl" maps to
			// "<folder>/ca.crl". The loop runs at most twice: use the cached CRL if it is valid,
			// otherwise download once and check again. A second failure gives CrlNotValid.
			string path = System.IO.Path.Combine(this.GetCrlFolder(), System.IO.Path.GetFileName(crlUrl));
			bool reloaded = false;
			Org.BouncyCastle.X509.X509Crl crl = null;
			do
			{
				crl = this.LoadCrl(path);
				if (CertificateValidator.IsCrlValid(crl, issuer, this.validationTime))
				{
					break;
				}
				if (reloaded)
				{
					return CrlNotValid;
				}
				System.Collections.Generic.List<string> urls = new System.Collections.Generic.List<string>();
				urls.Add(crlUrl);
				// Extra paths are tried only when their file name matches the URL's;
				// "\\share\ca.crl" is added for ".../ca.crl", "\\share\other.crl" is not. The URL
				// from the certificate is always tried first, and the first download that succeeds
				// stops the loop.
				if (this.extraCrlPaths != null && this.extraCrlPaths.Length != 0)
				{
					string[] extraPaths = this.extraCrlPaths;
					for (int i = 0; i < extraPaths.Length; i++)
					{
						string extraPath = extraPaths[i];
						if (System.IO.Path.GetFileName(extraPath) == System.IO.Path.GetFileName(crlUrl))
						{
							urls.Add(extraPath);
						}
					}
				}
				bool downloaded = false;
				foreach (string url in urls)
				{
					if (this.DownloadFile(url, path))
					{
						downloaded = true;
						break;
					}
					System.Threading.Thread.Sleep(CrlRetryDelay);
				}
				if (!downloaded)
				{
					return CrlDownloadFailed;
				}
				reloaded = true;
			}
			while (true);
			// A listed certificate counts as revoked only if its revocation came before
			// validationTime. A revocation on the 10th does not fail a check made for the 5th.
			if (crl.IsRevoked(certificate) && crl.GetRevokedCertificate(certificate.SerialNumber).RevocationDate.ToLocalTime() < this.validationTime)
			{
				return CertificateRevoked;
			}
			return StatusValid;
		}

		private int CheckChainRevocation(Org.BouncyCastle.X509.X509Certificate[] chain)
		{
			// With OCSP only the signing certificate itself is checked. Its issuer is the first
			// chain element whose key verifies its signature, or null when none does. Any status
			// other than Revoked or Unknown passes.
			if (this.useOcsp)
			{
				OcspChecker ocspChecker = new OcspChecker();
				if (this.proxy != null)
				{
					ocspChecker.Proxy = this.proxy;
				}
				Org.BouncyCastle.X509.X509Certificate signerCertificate = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(this.certificate.RawData);
				Org.BouncyCastle.X509.X509Certificate issuer = null;
				foreach (Org.BouncyCastle.X509.X509Certificate candidate in chain)
				{
					try
					{
						signerCertificate.Verify(candidate.GetPublicKey());
					}
					catch
					{
						continue;
					}
					issuer = candidate;
					break;
				}
				RevocationStatus status = ocspChecker.CheckStatus(signerCertificate, issuer);
				if (status == RevocationStatus.Revoked)
				{
					return CertificateRevoked;
				}
				if (status == RevocationStatus.Unknown)
				{
					return OcspStatusUnknown;
				}
			}
			else
			{
				for (int i = 0; i < chain.Length; i++)
				{
					Org.BouncyCastle.X509.X509Certificate current = chain[i];
					Org.BouncyCastle.X509.X509Certificate issuer = null;
					// In the CRL branch each certificate is checked against the next one in the
					// chain, and the last is treated as its own issuer. Self-signed elements after
					// the leaf are skipped, so the root is not checked.
					if (i == chain.Length - 1)
					{
						issuer = current;
					}
					else
					{
						issuer = chain[i + 1];
					}
					if (i != 0 && CertificateInfo.IsSelfSigned(current))
					{
						continue;
					}
					int result = this.CheckCrl(current, issuer);
					// A revoked intermediate gets its own code. Any other non-zero result, from
					// any element, is returned as it is, so a missing CRL address on an
					// intermediate ends the check.
					if (result == CertificateRevoked && i != 0)
					{
						return IntermediateRevoked;
					}
					if (result != StatusValid)
					{
						return result;
					}
				}
			}
			return StatusValid;
		}

		public int Validate()
		{
			// For example, an expired certificate returns 1 here before any chain is built or any
			// network access is made.
			int result = this.CheckValidityPeriod();
			if (result != StatusValid)
			{
				return result;
			}
			result = this.BuildChain();
			if (result != StatusValid)
			{
				return result;
			}
			if (this.checkRevocation)
			{
				return this.CheckChainRevocation(this.chain);
			}
			return RevocationNotChecked;
		}

		public static bool IsIssuedByTrustedRoot(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
		{
			// Unlike BuildChain, this check adds no bundled certificates and uses the current
			// time, so only certificates in the machine's stores can complete the chain.
			System.Security.Cryptography.X509Certificates.X509ChainPolicy policy = new System.Security.Cryptography.X509Certificates.X509ChainPolicy();
			policy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
			policy.VerificationTime = System.DateTime.Now;
			// Only the root's absence from the machine's store and wrong usage are let through (no
			// usage is asked for, and some runtimes report a timestamp authority's critical extended
			// key usage as such); an expired link or broken constraints fail the build.
			policy.VerificationFlags = System.Security.Cryptography.X509Certificates.X509VerificationFlags.AllowUnknownCertificateAuthority | System.Security.Cryptography.X509Certificates.X509VerificationFlags.IgnoreWrongUsage;
			System.Security.Cryptography.X509Certificates.X509Chain x509Chain = new System.Security.Cryptography.X509Certificates.X509Chain();
			x509Chain.ChainPolicy = policy;
			if (!x509Chain.Build(certificate))
			{
				return false;
			}
			string rootThumbprint = CertificateValidator.GetRootThumbprint();
			// Any element of the chain matching the fixed thumbprint is accepted, not only the
			// last one; the scan starts from the root end.
			for (int i = x509Chain.ChainElements.Count - 1; i >= 0; i--)
			{
				if (rootThumbprint.Equals(x509Chain.ChainElements[i].Certificate.Thumbprint, System.StringComparison.CurrentCultureIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}
	}
}
