/*
 * Runs the client helpers against the local server from ServerFixture. It covers the
 * FileWebService upload and download calls, a multipart upload through HttpFileUpload followed by
 * a download of the same file, and the extension that splits a Cookie header into a
 * CookieCollection.
 */
using System.IO;
using System.Net;
using AppService.Extensions;
using Newtonsoft.Json;
using VELTARA.Service;
using Xunit;

namespace CryptoLib02.Tests
{
    [Collection("server")]
    public class ServerTests
    {
        private readonly ServerFixture server;

        public ServerTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void FileWebServiceUploadsThenDownloads()
        {
            FileWebService service = new FileWebService();
            // The service proxy is pointed at the running server's endpoint.
            service.Url = server.Server.BaseUrl + "FileWebService.asmx";
            Assert.True(service.Upload("sid=1", "hop-dong.pdf", "", new byte[] { 1, 2, 3 }));
            // Download is given a full URL, yet it returns the bytes uploaded under the same file
            // name.
            Assert.Equal(new byte[] { 1, 2, 3 }, service.Download("sid=1", "http://host/docs/hop-dong.pdf", ""));
            // An empty session string with an unknown name must raise an exception.
            Assert.ThrowsAny<System.Exception>(() => service.Download("", "missing.pdf", ""));
        }

        [Fact]
        public void HttpUploadFileRepliesWithUploadResult()
        {
            string file = Path.Combine(TestFiles.NewFolder(), "bien-ban.docx");
            File.WriteAllBytes(file, new byte[] { 9, 8, 7 });
            string reply = HttpFileUpload.HttpUploadFile(server.Server.BaseUrl + "upload", file, "bien-ban.docx", "FileData", "application/octet-stream", null, "a=b");
            Assert.True(JsonConvert.DeserializeObject<UploadResult>(reply).upload);
            Assert.Equal(new byte[] { 9, 8, 7 }, new HttpFileUpload().Download(server.Server.BaseUrl + "files/bien-ban.docx", new CookieCollection()));
        }

        [Fact]
        public void CookieHeaderIsSplitIntoCookies()
        {
            CookieCollection cookies;
            // The header is split on ';' and each part is trimmed. A value keeps everything after
            // the first '=', so token gets x=y.
            Assert.True("ASP.NET_SessionId=abc; token=x=y ;lang=vi".GetHttpCookiesFromHeader(out cookies));
            Assert.Equal(3, cookies.Count);
            Assert.Equal("abc", cookies["ASP.NET_SessionId"].Value);
            Assert.Equal("x=y", cookies["token"].Value);
            // With no name=value pair at all, the call returns false and gives an empty
            // collection.
            Assert.False("; ;novalue".GetHttpCookiesFromHeader(out cookies));
            Assert.Empty(cookies);
        }
    }
}
