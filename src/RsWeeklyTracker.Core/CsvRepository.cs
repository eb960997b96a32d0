/*
 * Stores tracker state in one CSV file inside a data folder, which is locked through a lock file
 * held from construction until Dispose. Load and Save keep a SHA-256 fingerprint of the file's
 * bytes so Save can refuse to overwrite a file changed elsewhere. Save, Archive and Export all
 * write through WriteAtomically, which fills a temporary file and then swaps it in.
 */
using System.Security.Cryptography;
using System.Text;

namespace RsWeeklyTracker.Core;

public sealed class CsvRepository(string directory, bool redstoneEdition = true) : ITrackerRepository, IDisposable
{
    /// <summary>
    /// Writes a byte order mark and throws on invalid bytes instead of substituting them; Decode
    /// turns that into a readable error.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(true, true);
    private readonly string directory = Path.GetFullPath(directory);
    /// <summary>
    /// Opened during construction, so a second repository on the same folder fails before any data
    /// is read.
    /// </summary>
    private readonly FileStream lease = OpenLease(Path.GetFullPath(directory));
    private readonly bool redstoneEdition = redstoneEdition;
    private byte[]? fingerprint;
    public string DataPath { get; } = Path.Combine(Path.GetFullPath(directory), "weekly-checks.csv");

    public TrackerState? Load()
    {
        if (!File.Exists(DataPath)) { fingerprint = null; return null; }
        var bytes = ReadBytes(DataPath);
        var state = Decode(bytes, redstoneEdition);
        fingerprint = SHA256.HashData(bytes);
        return state;
    }

    public void Save(TrackerState state)
    {
        var csv = CsvCodec.Serialize(state);
        // The fingerprint stays null until a load or save, so a save before any load still detects
        // a file created by someone else.
        // The file is hashed again right before writing so that an edit made outside the app since
        // the last load or save is caught instead of overwritten.
        var current = File.Exists(DataPath) ? SHA256.HashData(ReadBytes(DataPath)) : null;
        // Mismatch when exactly one side is null, for example loaded as missing but present now,
        // or when both exist with different hashes.
        if ((fingerprint is null) != (current is null) ||
            fingerprint is not null && !fingerprint.AsSpan().SequenceEqual(current))
            throw new IOException("保存用CSVがアプリの外で変更されました。上書きせずに停止しました。アプリを閉じてCSVを確認し、再起動してください。");

        WriteAtomically(DataPath, csv, current is null ? null : DataPath + ".bak");
        // The preamble is included because the writer puts the byte order mark at the start of the
        // new file, so this hash matches the bytes on disk.
        fingerprint = SHA256.HashData([.. Utf8.GetPreamble(), .. Utf8.GetBytes(csv)]);
    }

    public void Archive(TrackerState state, string reason)
    {
        // Only 1 to 40 ASCII letters, digits or hyphens pass, so the reason cannot put path
        // separators or dots into the file name.
        if (reason.Length is < 1 or > 40 || reason.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-'))
            throw new ArgumentException("履歴名が正しくありません。", nameof(reason));
        var historyDirectory = Path.Combine(directory, "history");
        Directory.CreateDirectory(historyDirectory);
        // The UTC time to the millisecond plus a fresh GUID keeps archives of the same period and
        // reason from colliding.
        var path = Path.Combine(historyDirectory,
            $"{state.PeriodStart:yyyyMMdd-HHmm}_{reason}_{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}_{Guid.NewGuid():N}.csv");
        WriteAtomically(path, CsvCodec.Serialize(state), null);
    }

    public static TrackerState ReadFile(string path, bool redstoneEdition = true) => Decode(ReadBytes(path), redstoneEdition);

    public static void Export(string path, TrackerState state) =>
        WriteAtomically(Path.GetFullPath(path), CsvCodec.Serialize(state), null);

    private static byte[] ReadBytes(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Checked before allocating, so an oversized file never gets a buffer.
        if (stream.Length > CsvCodec.MaxBytes)
            throw new InvalidDataException("CSVは4MB以下にしてください。");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    private static TrackerState Decode(byte[] bytes, bool redstoneEdition)
    {
        try { return CsvCodec.Parse(Utf8.GetString(bytes), redstoneEdition); }
        catch (DecoderFallbackException exception) { throw new InvalidDataException("CSVの文字コードはUTF-8にしてください。", exception); }
    }

    private static void WriteAtomically(string path, string csv, string? backup)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // WriteThrough and Flush(true) push the bytes to disk before the swap.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream, Utf8, 4096, true))
            {
                writer.Write(csv);
                writer.Flush();
                stream.Flush(true);
            }
            // File.Replace needs an existing target, so a first write uses Move instead.
            if (File.Exists(path)) File.Replace(temporary, path, backup);
            else File.Move(temporary, path);
        }
        finally
        {
            // The temporary file remains only if the write or swap failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public void Dispose() => lease.Dispose();

    private static FileStream OpenLease(string directory)
    {
        Directory.CreateDirectory(directory);
        try
        {
            return new FileStream(Path.Combine(directory, ".rsweekly.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception)
        {
            throw new IOException("同じフォルダのアプリが既に起動しているか、データフォルダを使用できません。起動済みのアプリを確認してください。", exception);
        }
    }
}
