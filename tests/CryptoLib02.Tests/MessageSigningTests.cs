/*
 * Checks the codes for input that is not base64 (15, with its error description) and for
 * well-formed input that PdfSigner.Sign turns down (12, with an empty signature).
 */
using PdfSigning;
using Xunit;

namespace CryptoLib02.Tests
{
    public class MessageSigningTests
    {
        [Fact]
        public void SignMsgRejectsDataThatIsNotBase64()
        {
            CryptoLib02.CryptoApi api = new CryptoLib02.CryptoApi();
            Assert.Equal(15, api.SignMsg("%%%"));
            Assert.Equal("Du lieu ky sai dinh dang", api.GetErrorDescription());
        }

        [Fact]
        public void SignMsgFindsNoHardwareTokenCertificate()
        {
            PdfSigner signer = new PdfSigner();
            Assert.Equal(12, signer.Sign("aGVsbG8="));
            Assert.Equal("", signer.Signature);
        }
    }
}
