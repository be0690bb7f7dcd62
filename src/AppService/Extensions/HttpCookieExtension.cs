/*
 * Turns a raw Cookie header into a CookieCollection by splitting it on semicolons and each piece
 * at its first equals sign; the bool result says whether at least one cookie came out.
 */
using System;
using System.Net;

namespace AppService.Extensions
{
    public static class HttpCookieExtension
    {
        /// <summary>
        /// Parses a Cookie header ("name=value; name2=value2") into cookies; false when it holds
        /// none.
        /// </summary>
        public static bool GetHttpCookiesFromHeader(this string cookieHeader, out CookieCollection cookies)
        {
            cookies = new CookieCollection();
            if (string.IsNullOrEmpty(cookieHeader))
            {
                return false;
            }
            foreach (string part in cookieHeader.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int index = part.IndexOf('=');
                // An index of -1 (no '=') or 0 (empty name, as in "=x") skips the piece; "a=b=c"
                // still works and gives name "a", value "b=c".
                if (index <= 0)
                {
                    continue;
                }
                string name = part.Substring(0, index).Trim();
                string value = part.Substring(index + 1).Trim();
                if (name.Length > 0)
                {
                    // Commas are encoded because System.Net.Cookie rejects an unquoted comma in a
                    // value; "x,y" is stored as "x%2Cy".
                    cookies.Add(new Cookie(name, value.Replace(",", "%2C")));
                }
            }
            return cookies.Count > 0;
        }
    }
}
