/*
 * Ushort kinds tagging WAL payloads; the prepare codec stores each as two bytes.
 */
namespace PelraNor.Wal;

public enum GraphWalPayloadKind : ushort
{
    None = 0,
    BeginTxn = 1,
    CommitTxn = 2,
    AbortTxn = 3,
    UpsertVertex = 4,
    UpsertEdge = 5,
    DeleteVertex = 6,
    DeleteEdge = 7,
    UpsertQuad = 8,
    ClearRdfQuads = 9,
    UpsertEdgeCells = 10,
}
