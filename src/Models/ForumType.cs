/*
 * Plain record pairing an id and a display name with a domain.
 */
namespace ForumGuangChang.Models;

public class ForumType
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Domain { get; set; } = "";
}
