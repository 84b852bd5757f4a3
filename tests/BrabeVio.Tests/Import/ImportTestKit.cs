/*
 * Builds ISO 9660 images byte by byte. Sector 16 holds the primary volume descriptor, 17 the
 * terminator, the root directory starts at 18, and each file follows in its own run of whole
 * sectors. Build lays out directory records first, then assigns extents, then writes descriptors,
 * records and file data into one zeroed array. Disc wraps it with a SYSTEM.CNF, a boot executable
 * and two level files.
 */
using System.Buffers.Binary;
using System.Text;

namespace BrabeVio.Tests.Import;

/// <summary>Writes a minimal ISO 9660 image: the volume descriptors, one root directory, its files.</summary>
internal static class IsoImage
{
    private const int Sector = 2048;

    /// <summary>
    /// 5000 bytes counting 0..255 over and over, compared after extraction.
    /// </summary>
    public static readonly byte[] Level = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();

    /// <summary>A disc whose SYSTEM.CNF boots <paramref name="elf"/> (SCUS_971.24 is Valrelio 1), with two levels.</summary>
    public static byte[] Disc(string elf) => Build(
    [
        ("SYSTEM.CNF", Encoding.ASCII.GetBytes($"BOOT2 = cdrom0:\\{elf};1\r\nVER = 1.00\r\nVMODE = NTSC\r\n")),
        (elf, Encoding.ASCII.GetBytes("\x7f" + "ELF game executable")),
        ("VI1.DGO", Level),
        ("GAME.CGO", Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray()),
    ]);

    /// <param name="missingSectors">Sectors the volume descriptor claims beyond the image's end.</param>
    public static byte[] Build(IReadOnlyList<(string Name, byte[] Data)> files, int missingSectors = 0)
    {
        // "." and ".." take 34 bytes each; no record crosses a sector's end.
        var places = new List<int>();
        // Root sectors start at one, and the first file record begins at 68, after "." and "..".
        int rootSectors = 1, offset = 68;
        foreach (var (name, _) in files)
        {
            // "SYSTEM.CNF;1" has 12 characters, so its record is 33 + 12 + 1 = 46 bytes.
            int length = RecordLength(name + ";1");
            // A record that would cross into the next sector starts that sector at offset 0
            // instead.
            if (offset + length > Sector) { rootSectors++; offset = 0; }
            places.Add((rootSectors - 1) * Sector + offset);
            offset += length;
        }

        // Files begin after the root directory's sectors.
        int next = 18 + rootSectors;
        var extents = new List<int>();
        foreach (var (_, data) in files)
        {
            extents.Add(next);
            // Rounds up to whole sectors, so the 5000-byte level takes 3 and the next file starts
            // three sectors on.
            next += (data.Length + Sector - 1) / Sector;
        }

        // The image ends at the last file's last sector, and zeroed bytes fill padding and unused
        // descriptor fields.
        var image = new byte[next * Sector];
        var pvd = image.AsSpan(16 * Sector);
        Descriptor(pvd, 1);
        // Offset 80 of the descriptor is the volume space size, and adding missingSectors makes it
        // claim more than the array holds.
        BothEndian(pvd[80..], next + missingSectors);
        // Offset 156 holds the root's own directory record.
        Record(pvd[156..], 18, rootSectors * Sector, true, "\0");
        Descriptor(image.AsSpan(17 * Sector), 255);

        var root = image.AsSpan(18 * Sector);
        // The root's "." and ".." use the one-byte names 0 and 1, as ISO 9660 does.
        Record(root, 18, rootSectors * Sector, true, "\0");
        // The root has no parent, so ".." points at the root itself.
        Record(root[34..], 18, rootSectors * Sector, true, "\x01");
        for (int i = 0; i < files.Count; i++)
        {
            Record(root[places[i]..], extents[i], files[i].Data.Length, false, files[i].Name + ";1");
            files[i].Data.CopyTo(image.AsSpan(extents[i] * Sector));
        }
        return image;
    }

    /// <summary>
    /// Writes the type byte, the "CD001" identifier and version 1.
    /// </summary>
    private static void Descriptor(Span<byte> at, byte type)
    {
        at[0] = type;
        "CD001"u8.CopyTo(at[1..]);
        at[6] = 1;
    }

    /// <summary>
    /// 33 fixed bytes plus the name, padded so the record length is even.
    /// </summary>
    private static int RecordLength(string name) => 33 + name.Length + (name.Length % 2 == 0 ? 1 : 0);

    private static void Record(Span<byte> at, int extent, int size, bool directory, string name)
    {
        at[0] = (byte)RecordLength(name);
        BothEndian(at[2..], extent);
        BothEndian(at[10..], size);
        // Flag 2 marks a directory.
        at[25] = (byte)(directory ? 2 : 0);
        // Volume sequence number 1, written both-endian in 16 bits.
        at[28] = at[31] = 1;
        at[32] = (byte)name.Length;
        Encoding.ASCII.GetBytes(name).CopyTo(at[33..]);
    }

    /// <summary>
    /// ISO 9660 stores these numbers twice in eight bytes, little-endian then big-endian.
    /// </summary>
    private static void BothEndian(Span<byte> at, int value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(at, value);
        BinaryPrimitives.WriteInt32BigEndian(at[4..], value);
    }
}
