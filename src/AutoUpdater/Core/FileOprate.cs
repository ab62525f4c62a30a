/*
 * The operation an update applies to a file: none, add, modify or delete.
 */
namespace AutoUpdater.Core
{
    public enum FileOprate
    {
        None,
        Add,
        Modify,
        Delete,
    }
}
