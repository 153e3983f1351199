/*
 * Data records that forum plugins fill from server responses and hand to the rest of the program.
 * There are forum entries, thread list rows, single posts, and a thread detail that carries its
 * posts. Times are kept as preformatted text rather than parsed dates.
 */
using System.Collections.Generic;

namespace ForumGuangChang.Models;

public class ForumInfo
{
    public string Fid { get; set; } = "";

    public string Name { get; set; } = "";

    public int ThreadCount { get; set; }
}

public class ThreadItem
{
    public string Tid { get; set; } = "";

    public string Title { get; set; } = "";

    public string Author { get; set; } = "";

    public string AuthorId { get; set; } = "";

    /// <summary>
    /// Preformatted text taken from the server. List rows hold the last-reply time, not the
    /// creation time.
    /// </summary>
    public string PostTime { get; set; } = "";

    /// <summary>
    /// Replies only: the plugin stores the server's post count minus one, floored at zero.
    /// </summary>
    public int ReplyCount { get; set; }

    public int ViewCount { get; set; }

    public bool IsTop { get; set; }

    public bool IsEssence { get; set; }
}

public class PostItem
{
    public string Pid { get; set; } = "";

    public string Author { get; set; } = "";

    public string AuthorId { get; set; } = "";           

    public string PostTime { get; set; } = "";

    public string Content { get; set; } = "";

    /// <summary>
    /// In a thread detail, 0 marks the opening post. Replies carry the server floor or a derived
    /// one.
    /// </summary>
    public int Floor { get; set; }

    public bool IsAuthor { get; set; }

    public bool IsOwn { get; set; }                        

    public bool CanEdit { get; set; }

    public bool CanDelete { get; set; }

    public string ContentFormat { get; set; } = "text";    // "text" | "html"
}

public class ThreadDetail
{
    public string Tid { get; set; } = "";

    public string Title { get; set; } = "";

    public string Author { get; set; } = "";

    public string AuthorId { get; set; } = "";             

    public string PostTime { get; set; } = "";

    public string Content { get; set; } = "";

    public string Fid { get; set; } = "";

    public int ReplyCount { get; set; }

    public int ViewCount { get; set; }

    /// <summary>
    /// The first entry is the opening post, and its author and content are also copied into Author
    /// and Content.
    /// </summary>
    public List<PostItem> Posts { get; set; } = new();

    public bool CanEdit { get; set; }

    public bool CanDelete { get; set; }
}
