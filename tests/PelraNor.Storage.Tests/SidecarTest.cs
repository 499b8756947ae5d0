using LorrovexWire.IO;

namespace PelraNor.Storage.Tests;

/// <summary>A fresh folder per test for the database path whose sidecars the stores keep.</summary>
public abstract class SidecarTest : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty folder.
    /// </summary>
    private readonly DirectoryInfo _directory = Directory.CreateTempSubdirectory("pelranor-");

    protected FileSystemAccessPort Files { get; } = new();

    protected string Database => Path.Combine(_directory.FullName, "graph.db");

    public void Dispose() => _directory.Delete(recursive: true);

    /// <summary>Damages a sidecar of a 16-byte header and two frames, the first <paramref name="firstFrameLength"/> long.</summary>
    protected static byte[] Damage(byte[] bytes, string damage, int firstFrameLength) => damage switch
    {
        "bad magic" => Flip(bytes, 0),
        "unknown revision" => Flip(bytes, 8),
        "bad frame marker" => Flip(bytes, 16),
        "CRC mismatch" => Flip(bytes, bytes.Length - 1),
        "truncated frame" => bytes[..^1],
        "index gap" => [.. bytes[..16], .. bytes[(16 + firstFrameLength)..]],
        _ => throw new ArgumentOutOfRangeException(nameof(damage)),
    };

    private static byte[] Flip(byte[] bytes, int offset)
    {
        // XOR with 0xFF changes every bit, so the byte always differs. The array is changed in
        // place.
        bytes[offset] ^= 0xFF;
        return bytes;
    }
}
