// Stand-in for UnityEngine.Networking multipart form sections (Unity engine): the parts that
// UnityWebRequest.SerializeFormSections writes.
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Only the string-data and file section constructors exist, where Unity also offers byte-array
    /// and nameless forms. The file section's defaults of file.dat and application/octet-stream
    /// match Unity's.
    /// </summary>
    public interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        public MultipartFormDataSection(string name, string data)
        {
            sectionName = name;
            sectionData = Encoding.UTF8.GetBytes(data ?? "");
        }
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName { get { return null; } }
        public string contentType { get { return "text/plain; charset=utf-8"; } }
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        {
            sectionName = name;
            sectionData = data;
            this.fileName = string.IsNullOrEmpty(fileName) ? "file.dat" : fileName;
            this.contentType = string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType;
        }
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName { get; }
        public string contentType { get; }
    }
}
