/*
 * Tests whether an executable's PE header carries the machine value in I386. It reads the header
 * offset stored at byte 60, then the signature and machine field at that offset.
 */
using System.IO;

namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>Odczytuje architekturę pliku wykonywalnego z nagłówka PE.</summary>
public static class PortableExecutable
{
    private const ushort I386 = 0x14c;

    public static bool Is32Bit(Stream stream)
    {
        // Disposing the reader also closes the stream that was passed in.
        using var reader = new BinaryReader(stream);
        if (stream.Length < 64 || reader.ReadUInt16() != 0x5A4D/* MZ*/)
        {
            return false;
        }

        stream.Position = 60;
        var peHeader = reader.ReadInt32();
        // Six bytes must fit at the offset: four for the signature and two for the machine type.
        if (peHeader < 0 || peHeader + 6 > stream.Length)
        {
            return false;
        }

        stream.Position = peHeader;
        return reader.ReadUInt32() == 0x4550/* PE\0\0*/ && reader.ReadUInt16() == I386;
    }

    public static bool Is32Bit(string path)
    {
        using var stream = File.OpenRead(path);

        return Is32Bit(stream);
    }
}
