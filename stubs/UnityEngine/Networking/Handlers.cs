// Stand-in for UnityEngine.Networking download, upload and certificate handlers (Unity engine):
// the body a request received or sends; asset bundles are read from the received text.
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        volatile byte[] received;
        internal string source;

        /// <summary>Called on the request's worker thread with the whole body.</summary>
        internal void Receive(byte[] body, string url) { source = url; received = body; }

        /// <summary>The body; null when nothing was received.</summary>
        public byte[] data { get { var d = received; return d != null && d.Length > 0 ? d : null; } }
        public string text { get { var d = data; return d == null ? "" : Encoding.UTF8.GetString(d); } }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        AssetBundle bundle;

        /// <summary>Built on first use from the received asset file.</summary>
        public AssetBundle assetBundle
        {
            get
            {
                if (bundle == null && data != null) bundle = AssetBundle.FromText(text, source);
                return bundle;
            }
        }
    }

    public class UploadHandler
    {
        internal byte[] data;
        public string contentType { get; set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class CertificateHandler
    {
        /// <summary>Called for https servers with the server's certificate (DER); true accepts it.</summary>
        protected virtual bool ValidateCertificate(byte[] certificateData) { return false; }
        internal bool Validate(byte[] certificateData) { return ValidateCertificate(certificateData); }
    }
}
