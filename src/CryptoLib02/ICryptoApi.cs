/*
 * Declares a COM-visible contract for signing and verifying files, Base64 messages and Office
 * documents, plus getters that return string results as BSTRs; the sign calls return an int while
 * the verify calls return nothing.
 */
using System.Runtime.InteropServices;


namespace CryptoLib02
{
    /// <summary>
    /// The fixed Guid is the interface identity COM clients bind to, so changing it breaks clients
    /// built against the old value.
    /// </summary>
    [Guid("AD653E16-2A80-4FCE-9EDD-F20EC79114A5")]
    public interface ICryptoApi
    {
        void ShowSetting(long handle = 0L);

        /// <summary>
        /// Each returned string is marshaled as a BSTR, which the COM caller receives and must
        /// free.
        /// </summary>
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetErrorDescription();
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetFileName();
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetMsgSignature();
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetSignedFileName();
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetUploadResultJson();

        int Sign([MarshalAs(UnmanagedType.BStr)] string sessionID, [MarshalAs(UnmanagedType.BStr)] string fileName, [MarshalAs(UnmanagedType.BStr)] string extParam, int sigType = 0, int remoteSign = 0);
        void Verify([MarshalAs(UnmanagedType.BStr)] string sessionID, [MarshalAs(UnmanagedType.BStr)] string fileName, [MarshalAs(UnmanagedType.BStr)] string prms, int remote = 0);

        int SignMsg([MarshalAs(UnmanagedType.BStr)] string base64Content);
        void VerifyMsg([MarshalAs(UnmanagedType.BStr)] string base64Content, [MarshalAs(UnmanagedType.BStr)] string base64Signature);

        int SignOfficeDocument([MarshalAs(UnmanagedType.BStr)] string sessionID, [MarshalAs(UnmanagedType.BStr)] string fileName, [MarshalAs(UnmanagedType.BStr)] string extParam, int remoteSign = 0);
        void VerifyOfficeDocument([MarshalAs(UnmanagedType.BStr)] string sessionID, [MarshalAs(UnmanagedType.BStr)] string fileName, [MarshalAs(UnmanagedType.BStr)] string prms, int remote = 0);
    }

}
