/*
 * Each PostItem writes one multipart/form-data part. WriteHeader emits the boundary line, a
 * Content-Disposition with the field name plus any extra disposition text, an optional
 * Content-Type, and a blank line; the subclass then writes its content followed by CRLF.
 * SimplePostItem also exposes Value, so the url-encoded path of HttpPostWebRequest can read each
 * name and value directly. FilePostItem streams a file from disk under its bare file name as
 * application/octet-stream.
 */
using System.IO;
using System.Text;

namespace Zaldenor.Utils.Applications
{
    /// <summary>
    /// One named field of a form that HttpPostWebRequest posts.
    /// </summary>
    public abstract class PostItem
    {
        private readonly string name;

        protected PostItem(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Writes this item as one part of a multipart/form-data body.
        /// </summary>
        public abstract void WritePart(Stream stream, string boundary);

        protected void WriteHeader(Stream stream, string boundary, string disposition, string contentType)
        {
            StringBuilder header = new StringBuilder();
            header.Append("--").Append(boundary).Append("\r\n");
            // The disposition text is appended right after the closing quote of the name, so
            // callers pass either an empty string or text that starts with "; ".
            header.Append("Content-Disposition: form-data; name=\"").Append(name).Append('"').Append(disposition).Append("\r\n");
            if (contentType != null)
            {
                header.Append("Content-Type: ").Append(contentType).Append("\r\n");
            }
            // This empty line ends the part's headers; the content follows directly after it.
            header.Append("\r\n");
            byte[] bytes = Encoding.UTF8.GetBytes(header.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// A plain name and value.
    /// </summary>
    public class SimplePostItem : PostItem
    {
        private readonly string value;

        public SimplePostItem(string name, string value) : base(name)
        {
            this.value = value;
        }

        public string Value
        {
            get { return value; }
        }

        public override void WritePart(Stream stream, string boundary)
        {
            // With no extra disposition and no Content-Type, a field a with value 1 becomes the
            // boundary line, Content-Disposition: form-data; name="a", a blank line, and then 1,
            // with every line ending in CRLF.
            WriteHeader(stream, boundary, "", null);
            byte[] bytes = Encoding.UTF8.GetBytes(value + "\r\n");
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// A file attached under the given part name.
    /// </summary>
    public class FilePostItem : PostItem
    {
        private readonly string path;

        public FilePostItem(string path, string name) : base(name)
        {
            this.path = path;
        }

        public override void WritePart(Stream stream, string boundary)
        {
            // Only the file-name part of path goes into filename; the directory is not sent.
            WriteHeader(stream, boundary, "; filename=\"" + Path.GetFileName(path) + "\"", "application/octet-stream");
            // FileShare.ReadWrite lets the file be read even while another process still has it
            // open for writing.
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                file.CopyTo(stream);
            }
            // This CRLF ends the part, ahead of the next boundary line.
            stream.Write(new byte[] { (byte)'\r', (byte)'\n' }, 0, 2);
        }
    }
}
