/*
 * Mutable holder for one user's profile fields, counts and flags, with no logic of its own;
 * strings default to empty and numbers to zero.
 */
using System.Collections.Generic;

namespace ForumGuangChang.Models
{
    public class UserProfile
    {
        public string Uid { get; set; } = "";
        public string Username { get; set; } = "";
        public string GroupName { get; set; } = "";
        public int Threads { get; set; }
        public int Posts { get; set; }
        public int Credits { get; set; }
        public int Follows { get; set; }
        public int Followeds { get; set; }
        public string Sign { get; set; } = "";
        public string RegDate { get; set; } = "";
        public string LastActive { get; set; } = "";
        public bool IsOnline { get; set; }
        /// <summary>
        /// Starts as an empty dictionary rather than null, so keys can be added at once, though the
        /// public setter allows replacing it.
        /// </summary>
        public Dictionary<string, string> Extra { get; set; } = new Dictionary<string, string>();
        public bool IsFollowing { get; set; }
        public int AttendanceNum { get; set; }
        public int AttendanceCredits { get; set; }
    }
}
