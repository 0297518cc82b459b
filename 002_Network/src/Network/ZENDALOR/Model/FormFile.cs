/*
 * Plain holder for one form file part: a name, a content type, and its content as a path, a stream
 * or a byte array.
 */
using System.IO;

namespace Network.ZENDALOR.Model
{
    public class FormFile
    {
        public string Name { get; set; }
        public string ContentType { get; set; }
        public string FilePath { get; set; }
        public Stream Stream { get; set; }
        public byte[] bytedata { get; set; }
    }
}
