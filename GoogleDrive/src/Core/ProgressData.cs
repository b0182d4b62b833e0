using System.Collections.Generic;
using DmsNetCommon.Forms;

namespace GoogleDrive.Core
{
    /// <summary>
    /// The argument of DownloadFileProgress: the file and where it goes.
    /// </summary>
    public class DownloadProgressData : ProgressData
    {
        public string FileId { get; set; }
        public string Destination { get; set; }
    }

    /// <summary>
    /// The argument of UploadFileProgress: the local file, its name and parents on Drive, and
    /// the file to update (FileID) unless a new one is created.
    /// </summary>
    public class UploadProgressData : ProgressData
    {
        public string SourceFile { get; set; }
        public string DestinationFile { get; set; }
        public List<string> Parents { get; set; }
        public bool UploadModeCreate { get; set; }
        public string FileID { get; set; }
    }
}
