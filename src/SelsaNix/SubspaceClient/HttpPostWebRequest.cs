/*
 * Builds the whole request body in memory before opening the connection, so ContentLength is known
 * and set exactly. In multipart mode each PostItem writes its own part under a fresh random
 * boundary, and a closing boundary follows. Otherwise the items are joined as url-encoded
 * name=value pairs. The Headers and optional Proxy set on the instance apply to every request it
 * makes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using Zaldenor.Utils.Applications;

namespace SelsaNix.SubspaceClient
{
    /// <summary>
    /// Posts a form, url-encoded or multipart/form-data, and hands back the response.
    /// Any failure throws.
    /// </summary>
    public class HttpPostWebRequest
    {
        private readonly WebHeaderCollection headers = new WebHeaderCollection();
        private IWebProxy proxy;

        public WebHeaderCollection Headers
        {
            get { return headers; }
        }

        public IWebProxy Proxy
        {
            get { return proxy; }
            set { proxy = value; }
        }

        public HttpWebResponse PostData(string url, bool multipart, List<PostItem> postItems)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            // Headers set on this instance are copied into each new request.
            request.Headers.Add(headers);
            if (proxy != null)
            {
                request.Proxy = proxy;
            }

            MemoryStream body = new MemoryStream();
            if (multipart)
            {
                // A new GUID for each request makes it unlikely that the boundary appears inside
                // the data it separates.
                string boundary = "----------" + Guid.NewGuid().ToString("N");
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                foreach (PostItem item in postItems)
                {
                    item.WritePart(body, boundary);
                }
                byte[] end = Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
                body.Write(end, 0, end.Length);
            }
            else
            {
                request.ContentType = "application/x-www-form-urlencoded";
                StringBuilder form = new StringBuilder();
                // Only SimplePostItem entries are accepted in this mode; the foreach cast throws
                // InvalidCastException for any other PostItem.
                foreach (SimplePostItem item in postItems)
                {
                    if (form.Length > 0)
                    {
                        form.Append('&');
                    }
                    // Each name and value is url-encoded and pairs are joined with &; for example,
                    // a=1 and b="x y" give a=1&b=x+y.
                    form.Append(HttpUtility.UrlEncode(item.Name)).Append('=').Append(HttpUtility.UrlEncode(item.Value));
                }
                byte[] bytes = Encoding.UTF8.GetBytes(form.ToString());
                body.Write(bytes, 0, bytes.Length);
            }

            // Set from the buffered length before GetRequestStream, because the length must be
            // fixed before any bytes are written.
            request.ContentLength = body.Length;
            using (Stream requestStream = request.GetRequestStream())
            {
                body.WriteTo(requestStream);
            }
            // GetResponse throws WebException for error statuses, so a caller gets a response
            // object only on success and is responsible for disposing it.
            return (HttpWebResponse)request.GetResponse();
        }
    }
}
