/*
 * Lists the three value kinds an editor setting can hold.
 */
namespace DraleVel.Types;

public enum EditorSettingKind
{
    Bool,
    Int,
    String,
}
