/*
 * Wraps one X.509 certificate, loaded from raw bytes or passed in, and reads its names, thumbprint
 * and key usage afresh on each access. Organization and unit are cut out of the subject string by
 * splitting it on commas. CertificateValidator uses the static IsSelfSigned to find the root of a
 * chain it has built.
 */
using System;

namespace PdfSigning
{
	internal class CertificateInfo
	{
		private System.Security.Cryptography.X509Certificates.X509Certificate2 certificate;

		public CertificateInfo(byte[] rawData)
		{
			this.certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(rawData);
		}

		public CertificateInfo(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
		{
			this.certificate = certificate;
		}

		public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate
		{
			get
			{
				return this.certificate;
			}
		}

		public string Thumbprint
		{
			get
			{
				return this.certificate.Thumbprint;
			}
		}

		public string SimpleName
		{
			get
			{
				// Passing true returns the issuer's simple name, not the subject's; DisplayName
				// passes false to get the subject's.
				return this.certificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, true);
			}
		}

		public string Organization
		{
			get
			{
				string part = this.certificate.Subject;
				string[] parts = part.Split(new char[]
				{
					','
				}, StringSplitOptions.RemoveEmptyEntries);
				string organization = string.Empty;
				for (int i = 0; i < parts.Length; i++)
				{
					part = parts[i].Trim();
					// The first trimmed component that starts with O= wins, so "CN=A, O=B, C=X"
					// yields "B". An OU= component never matches because its second character is
					// U. The result is empty when no component matches.
					if (part.IndexOf("O=") == 0)
					{
						organization = part.Substring(2);
						break;
					}
				}
				return organization;
			}
		}

		public string OrganizationalUnit
		{
			get
			{
				string part = this.certificate.Subject;
				string[] parts = part.Split(new char[]
				{
					','
				}, StringSplitOptions.RemoveEmptyEntries);
				string unit = string.Empty;
				for (int i = 0; i < parts.Length; i++)
				{
					part = parts[i].Trim();
					if (part.IndexOf("OU=") == 0)
					{
						if (string.IsNullOrEmpty(unit))
						{
							unit = part.Substring(3);
						}
						else
						{
							// Each later unit is put in front, so "OU=X, OU=Y" gives "Y - X". The
							// result is empty when the subject has no OU= component.
							unit = part.Substring(3) + " - " + unit;
						}
					}
				}
				return unit;
			}
		}

		public string EmailAddress
		{
			get
			{
				return this.certificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.EmailName, false);
			}
		}

		public string DisplayName
		{
			get
			{
				return this.certificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
			}
		}

		public System.Security.Cryptography.X509Certificates.X509KeyUsageFlags KeyUsages
		{
			get
			{
				System.Security.Cryptography.X509Certificates.X509KeyUsageExtension keyUsageExtension = (System.Security.Cryptography.X509Certificates.X509KeyUsageExtension)this.certificate.Extensions["2.5.29.15"];
				if (keyUsageExtension != null)
				{
					return keyUsageExtension.KeyUsages;
				}
				return System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.None;
			}
		}

		public override string ToString()
		{
			// Gives "Name (mail)" when the subject has an e-mail name, and otherwise only the
			// subject's simple name.
			if (string.IsNullOrEmpty(this.EmailAddress))
			{
				return this.DisplayName;
			}
			return string.Format("{0} ({1})", this.DisplayName, this.EmailAddress);
		}

		public static bool IsSelfSigned(Org.BouncyCastle.X509.X509Certificate certificate)
		{
			try
			{
				// A certificate counts as self-signed when its subject equals its issuer and its
				// signature verifies under its own public key. A failed verification throws, and
				// the catch turns that into false.
				if (!certificate.SubjectDN.Equivalent(certificate.IssuerDN))
				{
					return false;
				}
				certificate.Verify(certificate.GetPublicKey());
				return true;
			}
			catch
			{
			}
			return false;
		}

		public static bool AcceptAnyCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
		{
			return true;
		}
	}
}
