namespace PelraNor.Storage;

/// <summary>On-disk layout constants for prepared txn frame log (stable format).</summary>
public static class GraphPreparedTxnFormatConstants
{
    /// <summary>
    /// These sizes and the revision are part of the stable on-disk layout, so existing files depend
    /// on them.
    /// </summary>
    public const int FileHeaderByteLength = 16;

    public const uint CurrentFormatRevision = 1;

    public const int FrameHeaderByteLength = 24;

    /// <summary>Four ASCII bytes <c>PERP</c> in LE memory order.</summary>
    public const uint FrameMarkerLe = 0x50524550;

    /// <summary>
    /// 1 MiB (1,048,576 bytes). GraphTxnPrepareCodec.TryEncode applies it to the whole encoded
    /// prepare request, not to each frame.
    /// </summary>
    public const int MaxPreparePayloadByteLength = 1024 * 1024;
}
