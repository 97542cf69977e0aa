using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace UAWebCommon.Helpers
{
    /// <summary>
    /// Speichert hochgeladene Dateien unter ihrem eigenen Dateinamen (mit Endung) im Zielordner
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
