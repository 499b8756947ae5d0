/*
 * Ushort-backed tags for prepared transaction entries; zero means None.
 */
namespace PelraNor.Storage;

public enum GraphPreparedTxnEntryKind : ushort
{
    None = 0,
    Prepare = 1,
    Forget = 2,
}
