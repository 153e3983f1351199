/*
 * Data holder for a URL and description, with three independent media flags that nothing keeps
 * exclusive.
 */
namespace ForumGuangChang.Models
{
    public class LinkItem
    {
        public string Url { get; set; } = "";
        public string Description { get; set; } = "";
        public bool IsAudio { get; set; }
        public bool IsImage { get; set; }
        public bool IsVideo { get; set; }
    }
}
