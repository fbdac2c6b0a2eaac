/*
 * Export kinds, plus the payload handed to a SubspaceFileReceived handler when no save dialog is
 * used.
 */
namespace Zaldenor.Common.SubspaceClient
{
    /// <summary>
    /// Group announces a batch and its file count; the batch's files then arrive as separate
    /// messages carrying that GroupID.
    /// </summary>
    public enum FileEventType{Default, ChoosePrinter, RegularExport,  Group};
    public delegate void SubspaceFileReceivedHandler(object sender, SubspaceFile file);
    public class SubspaceFile
    {
        /// <summary>
        /// The downloaded file's location inside a per-download folder under SaveTo.
        /// </summary>
        private string fullPath;
        private FileEventType exportType = FileEventType.RegularExport;

        public FileEventType ExportType
        {
            get
            {
                return exportType;
            }
        }

        public string FullPath
        {
            get
            {
                return fullPath;
            }
        }

        public SubspaceFile(string fullPath, FileEventType exportType)
        {
            this.fullPath = fullPath;
            this.exportType = exportType;
        }
    }
    
}
