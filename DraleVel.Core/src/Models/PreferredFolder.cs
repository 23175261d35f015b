/*
 * Holds a folder path with an on/off switch; Path may be null.
 */
using DraleVel.Types;

namespace DraleVel.Models
{
    public class PreferredFolder
    {
        public bool IsEnabled { get; set; }
        public string? Path { get; set; }
    }

}
