// Stand-in for the unpublished LorrovexWire package: the file port the sidecar stores write through.
namespace LorrovexWire.IO;

public interface IFileAccessPort
{
    bool FileExists(string path);

    long GetFileLengthBytes(string path);

    byte[] ReadAllBytes(string path);

    /// <summary>Replaces the whole file at once: readers see the old bytes or the new, never a mix.</summary>
    void WriteAllBytesAtomic(string path, byte[] bytes);

    /// <summary>Appends to the end of the file and flushes it to disk.</summary>
    void AppendAllBytes(string path, byte[] bytes);
}
