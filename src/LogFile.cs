using System.IO;
using System.Text;

namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>Appends to a log file in UTF-8 with a byte order mark.</summary>
/// <remarks>
/// An existing file without the mark gets it put in front of its content before the text is appended.
/// </remarks>
public static class LogFile
{
    private static readonly byte[] Bom = [0xef, 0xbb, 0xbf];

    /// <summary>Appends <paramref name="text"/> to <paramref name="path"/> in UTF-8 with a mark, creating it if absent.</summary>
    /// <param name="path">The log file; its folder must exist.</param>
    /// <param name="text">The text to append.</param>
    public static void Append(string path, string text)
    {
        // A new file gets the mark from the encoding; later appends pass false so no second mark
        // lands mid-file.
        if (!File.Exists(path))
        {
            File.WriteAllText(path, text, new UTF8Encoding(true));
            return;
        }
        // The file is rewritten whole with the mark in front; the original bytes are kept
        // unchanged after it.
        if (!StartsWithBom(path))
        {
            var content = File.ReadAllBytes(path);
            using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            stream.Write(Bom);
            stream.Write(content);
        }
        File.AppendAllText(path, text, new UTF8Encoding(false));
    }

    private static bool StartsWithBom(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var head = new byte[3];
        // A file shorter than three bytes counts as unmarked and is rewritten.
        return stream.Read(head, 0, 3) == 3 && head[0] == Bom[0] && head[1] == Bom[1] && head[2] == Bom[2];
    }
}
