using Robotico.Result.Errors;

namespace PelraNor.Storage;

/// <summary>Errors of the storage sidecars and the txn codecs, one code per area.</summary>
internal static class GraphErrors
{
    public static SimpleError Path(string message) =>
        new(message, "MGR_PATH", ErrorSeverity.Error);

    public static SimpleError TxnPrep(string message) =>
        new(message, "MGR_TXN_PREP", ErrorSeverity.Error);

    public static SimpleError TxnCdec(string message) =>
        new(message, "MGR_TXN_CDEC", ErrorSeverity.Error);

    public static SimpleError RaftRpc(string message) =>
        new(message, "MGR_RAFT_RPC", ErrorSeverity.Error);
}
