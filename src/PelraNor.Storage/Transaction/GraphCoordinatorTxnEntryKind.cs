/*
 * Ushort-backed tags for coordinator transaction entries; zero means None.
 */
namespace PelraNor.Storage;

public enum GraphCoordinatorTxnEntryKind : ushort
{
    None = 0,
    CommitDecided = 1,
    RemotesDone = 2,
    Forget = 3,
}
