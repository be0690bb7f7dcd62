/*
 * Fetches and posts document files over plain HTTP with HttpWebRequest. Download reads a whole
 * response into memory and sends cookies only when some are given. The static HttpUploadFile
 * writes a multipart/form-data body by hand: one part per form field, then one file part read
 * whole from disk, then the closing delimiter. It returns the reply text unparsed, and
 * UploadResult holds the boolean an upload reply carries.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using AppService.Extensions;

namespace VELTARA.Service
{
    /// <summary>
    /// Tải tập tin về và gửi tập tin lên máy chủ tài liệu qua HTTP thường.
    /// </summary>
    public class HttpFileUpload
    {
        /// <summary>
        /// The bytes at url, fetched with the given cookies; null when the server answers with no
        /// content.
        /// </summary>
        public byte[] Download(string url, CookieCollection cookies)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.CookieContainer = new CookieContainer();
            // The container is made even when no cookies are given, and any that are given are
            // bound to url's address so they go out with this request.
            if (cookies != null && cookies.Count > 0)
            {
                request.CookieContainer.Add(new Uri(url), cookies);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                // An empty body gives null rather than an empty array, and an error status never
                // reaches here, since GetResponse throws a WebException for it.
                return memory.Length == 0 ? null : memory.ToArray();
            }
        }

        /// <summary>
        /// Posts the file as multipart/form-data under paramName, with the form fields in nvc, and
        /// returns the server's reply.
        /// </summary>
        public static string HttpUploadFile(string url, string file, string fileName, string paramName, string contentType, NameValueCollection nvc, string cookie)
        {
            // The boundary is a run of dashes plus the tick count in hex, so a count of 255 ends
            // it in ff. It changes from call to call and must not appear inside the file bytes.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            // The leading CRLF ends the previous part's content, and before the first part it is
            // only preamble, which multipart allows.
            byte[] boundaryBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Method = "POST";
            request.CookieContainer = new CookieContainer();
            CookieCollection cookies;
            if (cookie.GetHttpCookiesFromHeader(out cookies))
            {
                request.CookieContainer.Add(new Uri(url), cookies);
            }
            // The body must be fully written and this stream closed before GetResponse below sends
            // the request.
            using (Stream stream = request.GetRequestStream())
            {
                if (nvc != null)
                {
                    foreach (string key in nvc.Keys)
                    {
                        stream.Write(boundaryBytes, 0, boundaryBytes.Length);
                        byte[] field = Encoding.UTF8.GetBytes(string.Format("Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}", key, nvc[key]));
                        stream.Write(field, 0, field.Length);
                    }
                }
                stream.Write(boundaryBytes, 0, boundaryBytes.Length);
                byte[] header = Encoding.UTF8.GetBytes(string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n", paramName, fileName, contentType));
                stream.Write(header, 0, header.Length);
                byte[] data = File.ReadAllBytes(file);
                stream.Write(data, 0, data.Length);
                // The two extra dashes after the boundary mark that no part follows.
                byte[] trailer = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
                stream.Write(trailer, 0, trailer.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// The JSON reply to an upload.
    /// </summary>
    public class UploadResult
    {
        public bool upload { get; set; }
    }
}
