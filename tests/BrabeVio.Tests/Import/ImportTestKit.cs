using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Services;

namespace BrabeVio.Tests.Import;

/// <summary>Writes a minimal ISO 9660 image: the volume descriptors, one root directory, its files.</summary>
internal static class IsoImage
{
    private const int Sector = 2048;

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
        int rootSectors = 1, offset = 68;
        foreach (var (name, _) in files)
        {
            int length = RecordLength(name + ";1");
            if (offset + length > Sector) { rootSectors++; offset = 0; }
            places.Add((rootSectors - 1) * Sector + offset);
            offset += length;
        }

        int next = 18 + rootSectors;
        var extents = new List<int>();
        foreach (var (_, data) in files)
        {
            extents.Add(next);
            next += (data.Length + Sector - 1) / Sector;
        }

        var image = new byte[next * Sector];
        var pvd = image.AsSpan(16 * Sector);
        Descriptor(pvd, 1);
        BothEndian(pvd[80..], next + missingSectors);
        Record(pvd[156..], 18, rootSectors * Sector, true, "\0");
        Descriptor(image.AsSpan(17 * Sector), 255);

        var root = image.AsSpan(18 * Sector);
        Record(root, 18, rootSectors * Sector, true, "\0");
        Record(root[34..], 18, rootSectors * Sector, true, "\x01");
        for (int i = 0; i < files.Count; i++)
        {
            Record(root[places[i]..], extents[i], files[i].Data.Length, false, files[i].Name + ";1");
            files[i].Data.CopyTo(image.AsSpan(extents[i] * Sector));
        }
        return image;
    }

    private static void Descriptor(Span<byte> at, byte type)
    {
        at[0] = type;
        "CD001"u8.CopyTo(at[1..]);
        at[6] = 1;
    }

    private static int RecordLength(string name) => 33 + name.Length + (name.Length % 2 == 0 ? 1 : 0);

    private static void Record(Span<byte> at, int extent, int size, bool directory, string name)
    {
        at[0] = (byte)RecordLength(name);
        BothEndian(at[2..], extent);
        BothEndian(at[10..], size);
        at[25] = (byte)(directory ? 2 : 0);
        at[28] = at[31] = 1;
        at[32] = (byte)name.Length;
        Encoding.ASCII.GetBytes(name).CopyTo(at[33..]);
    }

    private static void BothEndian(Span<byte> at, int value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(at, value);
        BinaryPrimitives.WriteInt32BigEndian(at[4..], value);
    }
}

/// <summary>A folder under the temp path, removed afterwards.</summary>
internal sealed class ImportTempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "brabevio-import-" + Guid.NewGuid().ToString("N"))).FullName;

    public string this[string name] => System.IO.Path.Combine(Path, name);

    /// <summary>The extractor stand-in, copied where the launcher looks for the runtime's own.</summary>
    public void PlaceExtractor(string runtimeDirectory)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(System.IO.Path.Combine(dir.FullName, "stubs", "extractor.exe")))
            dir = dir.Parent ?? throw new FileNotFoundException("stubs/extractor.exe above " + AppContext.BaseDirectory);
        Directory.CreateDirectory(runtimeDirectory);
        var target = System.IO.Path.Combine(runtimeDirectory, "extractor.exe");
        File.Copy(System.IO.Path.Combine(dir.FullName, "stubs", "extractor.exe"), target);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>Toasts kept as (type, title, detail), off the WPF dispatcher.</summary>
internal sealed class ToastRecorder : IToastService
{
    public List<(ToastType Type, string Title, string? Detail)> Shown { get; } = [];
    public ObservableCollection<Toast> Toasts { get; } = [];
    public event Action<Guid>? DismissAnimating { add { } remove { } }
    public void Success(string title, string? detail = null) => Shown.Add((ToastType.Success, title, detail));
    public void Error(string title, string? detail = null) => Shown.Add((ToastType.Error, title, detail));
    public void Warning(string title, string? detail = null) => Shown.Add((ToastType.Warning, title, detail));
    public void Info(string title, string? detail = null) => Shown.Add((ToastType.Info, title, detail));
    public void Show(Toast toast) => Shown.Add((toast.Type, toast.Title, toast.Detail));
    public void Dismiss(Guid id) { }
    public void RemoveImmediate(Guid id) { }
}

/// <summary>Logs as plain lists: the launcher's own log posts to the WPF dispatcher.</summary>
internal sealed class ListLogs : ILauncherLogs, ILauncherLog
{
    public ObservableCollection<string> Lines { get; } = [];
    public event Action<GameId>? ContentChanged { add { } remove { } }
    public event PropertyChangedEventHandler? PropertyChanged { add { } remove { } }
    public ILauncherLog For(GameId game) => this;
    public IReadOnlyList<string> Snapshot() { lock (Lines) return Lines.ToArray(); }
    public bool HasContent => Lines.Count > 0;
    public string Text => string.Join("\n", Snapshot());
    public void BeginSection(string title) => Append(title);
    public void Append(string line) { lock (Lines) Lines.Add(line); }
    public void Clear() { lock (Lines) Lines.Clear(); }
}
