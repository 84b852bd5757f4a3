using System;
using System.IO;
using System.Text;

namespace BrabeVio.Services.Import;

/// <summary>
/// Reads one root-directory file out of an ISO 9660 image - which, for a PlayStation 2 disc,
/// is how a <c>SYSTEM.CNF</c> is found.
/// </summary>
/// <remarks>
/// The ISO 9660 sector size is 2048 by definition.
/// </remarks>
internal static class Iso9660
{
    /// <summary>
    /// Every sector number below is multiplied by this to get a byte offset: sector 16 starts at
    /// byte 32768.
    /// </summary>
    public const int SectorSize = 2048;
    private const int PrimaryVolumeDescriptorSector = 16;
    private const int RootRecordOffset = 156;
    /// <summary>
    /// The volume size is read from its little-endian half, the form BitConverter reads on x86 and
    /// x64.
    /// </summary>
    private const int VolumeSpaceSizeOffset = 80;

    /// <summary>
    /// <c>SYSTEM.CNF</c> is a few lines, so a root file is read up to this bound and no further.
    /// </summary>
    private const int MaxRootFileBytes = 64 * 1024;

    public enum ReadOutcome
    {
        Ok,
        /// <summary>There is no <c>CD001</c> volume descriptor where one belongs.</summary>
        NotADisc,
        /// <summary>The descriptor claims more sectors than the file holds.</summary>
        Truncated,
        /// <summary>A real disc that does not carry that file in its root.</summary>
        FileNotFound,
    }

    /// <summary>Reads <paramref name="fileName"/> from the root directory, if there is one.</summary>
    public static (ReadOutcome Outcome, string? Content) ReadRootFile(Stream image, string fileName)
    {
        var buffer = new byte[SectorSize];

        // A file too short to hold sector 16 is not a disc at all, rather than a truncated one.
        if (!ReadSector(image, PrimaryVolumeDescriptorSector, buffer))
            return (ReadOutcome.NotADisc, null);

        // Descriptor type 1, standard identifier "CD001".
        if (buffer[0] != 1 || Encoding.ASCII.GetString(buffer, 1, 5) != "CD001")
            return (ReadOutcome.NotADisc, null);

        uint volumeSectors = BitConverter.ToUInt32(buffer, VolumeSpaceSizeOffset);
        // Widened to long before multiplying, so a large sector count cannot overflow 32 bits.
        if (image.Length < (long)volumeSectors * SectorSize)
            return (ReadOutcome.Truncated, null);

        // The root directory record inside the descriptor: its extent at 158 (the both-endian
        // figure - the little-endian half is what BitConverter wants), its length at 166.
        uint rootExtent = BitConverter.ToUInt32(buffer, RootRecordOffset + 2);
        uint rootLength = BitConverter.ToUInt32(buffer, RootRecordOffset + 10);

        var sector = new byte[SectorSize];
        // Rounds up to whole sectors: a root of 2049 bytes spans 2 sectors.
        uint sectors = (rootLength + SectorSize - 1) / SectorSize;

        for (long s = 0; s < sectors; s++)
        {
            if (!ReadSector(image, rootExtent + s, sector))
                return (ReadOutcome.Truncated, null);

            int offset = 0;
            // 33 is the fixed part of a directory record before its name; a record that cannot fit
            // it ends the sector.
            while (offset + 33 <= SectorSize)
            {
                int recordLength = sector[offset];
                // A zero length ends the records of this sector, not of the directory.
                if (recordLength == 0) break; // no record starts here; the next sector may hold more

                int nameLength = sector[offset + 32];
                if (offset + 33 + nameLength > SectorSize) break; // malformed record; stop rather than read past it

                string name = Encoding.ASCII.GetString(sector, offset + 33, nameLength);

                // ISO 9660 appends ";1" (the file version); some exporters append a bare ";".
                int cut = name.IndexOf(';');
                if (cut >= 0) name = name[..cut];

                if (string.Equals(name, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    uint extent = BitConverter.ToUInt32(sector, offset + 2);
                    uint size = BitConverter.ToUInt32(sector, offset + 10);

                    // Capped at MaxRootFileBytes so a bogus size field cannot make the launcher
                    // allocate gigabytes; a longer file is cut short.
                    var content = new byte[Math.Min(size, MaxRootFileBytes)];
                    // Only the capped number of bytes needs to be in the image, so a cut-short
                    // read still succeeds.
                    if (!ReadAt(image, (long)extent * SectorSize, content))
                        return (ReadOutcome.Truncated, null);

                    return (ReadOutcome.Ok, Encoding.ASCII.GetString(content));
                }

                // Advances by the record's own length; recordLength is at least 1 here, so the
                // loop always moves forward.
                offset += recordLength;
            }
        }

        return (ReadOutcome.FileNotFound, null);
    }

    private static bool ReadSector(Stream image, long sector, byte[] buffer) =>
        ReadAt(image, sector * SectorSize, buffer);

    private static bool ReadAt(Stream image, long position, byte[] buffer)
    {
        // Checked before reading, so a short image reports false rather than leaving the buffer
        // half filled.
        if (position + buffer.Length > image.Length) return false;

        image.Position = position;

        int total = 0;
        while (total < buffer.Length)
        {
            int read = image.Read(buffer, total, buffer.Length - total);
            // A zero read means the stream ended early; without this the loop would spin forever.
            if (read <= 0) return false;
            total += read;
        }

        return true;
    }
}
