/*
 * Mutable progress record for a single file upload; the constructor sets only the path, and the
 * counters start at zero.
 */
using System.Timers;

namespace SeldeRo.Uploader.Uploader.Cloud
{
    class FileUploadProgress
    {
        public string FilePath;
        public int UploadProgress;
        public long BytesTransferred;
        public long TotalBytes;

        public FileUploadProgress(string filePath)
        {
            FilePath = filePath;
        }
    }
}
