using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace UAWebCommon.Helpers
{
    /// <summary>
    /// Stores each uploaded file under the root path with the file name the client sent (the base class would
    /// name it BodyPart_&lt;guid&gt;, without extension).
    /// </summary>
    public class CustomMultipartFormDataStreamProvider : MultipartFormDataStreamProvider
    {
        public CustomMultipartFormDataStreamProvider(string rootPath) : base(rootPath)
        {
        }

        public override string GetLocalFileName(HttpContentHeaders headers)
        {
            string name = headers.ContentDisposition == null ? null : headers.ContentDisposition.FileName;
            if (string.IsNullOrWhiteSpace(name))
                return base.GetLocalFileName(headers);
            return Path.GetFileName(name.Trim('"').Replace('\\', '/'));
        }
    }
}
