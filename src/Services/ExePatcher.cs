using SWGLauncher.Models;

namespace SWGLauncher.Services;

/// <summary>
/// Edits the client exe in place after keeping an untouched copy.
/// </summary>
public static class ExePatcher
{
    // The "large address aware" bit in the PE header. Set it and the exe can use 3 GB of
    // address space instead of 2 GB. It changes nothing about how the game looks or plays.
    private const ushort LargeAddressAwareFlag = 0x0020; // Flags 32, IMAGE_FILE_LARGE_ADDRESS_AWARE

    /// <summary>
    /// Sets or clears the large address aware bit on the client exe, keeping an untouched copy first.
    /// Returns true when the exe changed.
    /// </summary>
    public static bool SetLargeAddressAware(string exePath, bool enable)
    {
        long flagOffset;
        ushort current;

        using (var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var reader = new BinaryReader(fs, System.Text.Encoding.ASCII))
        {
            // Throws InvalidDataException before anything is written if the file has no PE header.
            flagOffset = FindCharacteristicsOffset(fs, reader);
            fs.Position = flagOffset;
            current = reader.ReadUInt16();
        }

        // Characteristics is a plain 16 bit flag word, so changing one bit is a matter of
        // keeping every bit that was already there and writing it back.
        ushort want = enable
            ? (ushort)(current | LargeAddressAwareFlag)
            : (ushort)(current & ~LargeAddressAwareFlag);

        // Returning early keeps the backup from being created when nothing would change.
        if (want == current) { return false; }

        string backup = exePath + ".original";
        // The first backup is never replaced, so it stays the untouched exe even after several
        // edits.
        if (!File.Exists(backup)) { File.Copy(exePath, backup); }

        using (var fs = new FileStream(exePath, FileMode.Open, FileAccess.Write, FileShare.None))
        using (var writer = new BinaryWriter(fs, System.Text.Encoding.ASCII))
        {
            fs.Position = flagOffset;
            // BinaryWriter writes the ushort little endian, the same order the header uses.
            writer.Write(want);
        }
        return true;
    }

    // The bytes right before and right after the frame rate cap in the stock client. Both have to match
    // before the cap is read or written, so an unknown exe is left alone.
    private static readonly byte[] FrameRateBefore =
        { 0xC6, 0x85, 0x7D, 0xFF, 0xFF, 0xFF, 0x01, 0xC7, 0x45, 0x94 };
    private static readonly byte[] FrameRateAfter = { 0xC6, 0x45, 0x98, 0x01 };

    /// <summary>
    /// File offset of the 4 byte float that holds the frame rate cap.
    /// </summary>
    private const int FrameRateValueOffset = 4438;

    /// <summary>The fps limit the game ships with.</summary>
    public const float StockFrameRateLimit = 30f;

    /// <summary>
    /// Saves the unedited exe first, then sets the cap.
    /// Returns false when the exe does not look like the expected client, so it is left untouched.
    /// </summary>
    public static bool SetFrameRateLimit(string exePath, float fps)
    {
        byte[] exe = File.ReadAllBytes(exePath);
        // Both byte runs around the value must match, so a different build is never written to.
        if (!HasFrameRateSite(exe)) { return false; }

        byte[] wanted = BitConverter.GetBytes(fps);
        // Already the wanted value counts as success and leaves the file and its backup alone.
        if (exe[FrameRateValueOffset..(FrameRateValueOffset + 4)].SequenceEqual(wanted)) { return true; }

        string backup = exePath + ".original";
        if (!File.Exists(backup)) { File.Copy(exePath, backup); }

        using var fs = new FileStream(exePath, FileMode.Open, FileAccess.Write, FileShare.None);
        fs.Position = FrameRateValueOffset;
        // Only these 4 bytes are rewritten; the rest of the exe stays as it was.
        fs.Write(wanted, 0, 4);
        return true;
    }

    /// <summary>
    /// Returns the exe with the fps cap back at the value it ships with, for checking a file against its
    /// hash after the cap was changed.
    /// </summary>
    public static byte[] WithStockFrameRate(byte[] exe)
    {
        if (!HasFrameRateSite(exe)) { return exe; }
        var fixedUp = (byte[])exe.Clone();
        // The stock value 30 as a little endian float is written over the cap, undoing any
        // SetFrameRateLimit.
        BitConverter.GetBytes(StockFrameRateLimit).CopyTo(fixedUp, FrameRateValueOffset);
        return fixedUp;
    }

    /// <summary>
    /// The exe with the large address aware bit the other way round, for checking a file against its hash
    /// after the bit was changed. Null if the exe does not have a readable PE header.
    /// </summary>
    public static byte[]? WithLargeAddressAwareFlipped(byte[] exe)
    {
        try
        {
            using (MemoryStream ms = new MemoryStream(exe, writable: false))
            using (BinaryReader reader = new BinaryReader(ms, System.Text.Encoding.ASCII))
            {
                long offset = FindCharacteristicsOffset(ms, reader);
                byte[] fixedUp = (byte[])exe.Clone();
                // XOR toggles the bit whichever way it was, so one call undoes one flip.
                BitConverter.GetBytes((ushort)(BitConverter.ToUInt16(fixedUp, (int)offset) ^ LargeAddressAwareFlag))
                    .CopyTo(fixedUp, (int)offset);
                return fixedUp;
            }
        }
        catch (Exception)
        {
            // Any header that fails to parse, including offsets past the end of the array, gives
            // null.
            return null;
        }
    }

    /// <summary>
    /// True when both byte runs sit around the cap as in the stock client. The closing run starts
    /// right after the 4 byte float, and the exe has to reach past its end.
    /// </summary>
    private static bool HasFrameRateSite(byte[] exe) =>
        exe.Length > FrameRateValueOffset + 4 + FrameRateAfter.Length
        && exe.AsSpan(FrameRateValueOffset - FrameRateBefore.Length, FrameRateBefore.Length).SequenceEqual(FrameRateBefore)
        && exe.AsSpan(FrameRateValueOffset + 4, FrameRateAfter.Length).SequenceEqual(FrameRateAfter);

    /// <summary>
    /// Walks the PE header to the file header's Characteristics field, which is where the
    /// large address aware flag lives. Anything that is not a real exe is rejected rather
    /// than written over.
    /// </summary>
    private static long FindCharacteristicsOffset(Stream fs, BinaryReader reader)
    {
        if (reader.ReadUInt16() != 0x5A4D) // "MZ"
        {
            throw new InvalidDataException("The game exe isn't a valid Windows program.");
        }

        fs.Position = 0x3C; // leads to the offset of the "PE" signature
        int peOffset = reader.ReadInt32();

        fs.Position = peOffset;
        // The signature is read as a little endian uint, so "PE\0\0" reads as 0x00004550.
        if (reader.ReadUInt32() != 0x00004550) // "PE\0\0"
        {
            throw new InvalidDataException("The game exe has an unexpected header.");
        }

        // The file header follows the signature: 2 bytes machine, 2 sections, 12 bytes of
        // timestamp, symbol table pointer and symbol count, then the 2 byte size of the
        // optional header. Characteristics comes right after those 18 bytes.
        return peOffset + 4 + 18;
    }
}
