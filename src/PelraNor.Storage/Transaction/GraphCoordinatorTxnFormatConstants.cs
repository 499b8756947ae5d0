namespace PelraNor.Storage;

/// <summary>On-disk layout constants for coordinator txn decision log (stable format).</summary>
public static class GraphCoordinatorTxnFormatConstants
{
    /// <summary>
    /// Changing any of these sizes or the revision alters the stable on-disk layout that existing
    /// log files were written with.
    /// </summary>
    public const int FileHeaderByteLength = 16;

    public const uint CurrentFormatRevision = 1;

    public const int FrameHeaderByteLength = 24;

    public const uint FrameMarkerLe = 0x43454443; // "CDEC" LE
}
