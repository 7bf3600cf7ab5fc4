/*
 * Plain record of one drive entry's name, id, parent folder name and creator, filled by the
 * listing methods.
 */
namespace Brateria.Sharepoint
{
    public class FileItem
    {
        public string? FileName { get; set; }
        public string? DownloadUrl { get; set; }
        public string? Id { get; set; }
        public string? ParentFolder { get; set; }
        public string? Creator { get; set; }
        public string? CreatorId { get; set; }
    }
}
