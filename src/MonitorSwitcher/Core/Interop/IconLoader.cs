/*
 * Builds an icon handle from the bytes of a .ico file at a requested size. It checks the header,
 * rewrites the file's directory into the resource-directory form that LookupIconIdFromDirectoryEx
 * reads, lets that call choose the best image, and creates the icon from that image's bytes. Bad
 * input throws InvalidDataException and Win32 failures throw Win32Exception. The caller owns the
 * returned handle and releases it through Destroy.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using static MonitorSwitcher.Core.Interop.ShellConstants;

namespace MonitorSwitcher.Core.Interop;

/// <summary>Icon handles made from .ico bytes.</summary>
public static class IconLoader
{
    /// <summary>
    /// Reads the small-icon width and height from the system metrics, suited to the tray icon size.
    /// </summary>
    public static (int Width, int Height) SmallIconSize =>
        (NativeMethods.GetSystemMetrics(SmCxSmIcon), NativeMethods.GetSystemMetrics(SmCySmIcon));

    /// <summary>Creates an icon from the image of <paramref name="ico"/> that best fits the size.</summary>
    public static nint CreateFromIcoBytes(byte[] ico, int width, int height)
    {
        const int FileEntrySize = 16, GroupEntrySize = 14;
        // The header is a reserved word, then the type at offset 2 (1 means icon), then the image
        // count at offset 4; a short buffer or any other type gives a count of 0.
        var count = ico.Length >= 6 && BinaryPrimitives.ReadUInt16LittleEndian(ico.AsSpan(2)) == 1
            ? BinaryPrimitives.ReadUInt16LittleEndian(ico.AsSpan(4))
            : 0;
        // The whole file directory must fit: for example, 3 images need 6 + 3 * 16 = 54 bytes.
        if (count == 0 || ico.Length < 6 + count * FileEntrySize)
            throw new InvalidDataException("Not an icon file.");

        // LookupIconIdFromDirectoryEx reads the resource form of the directory, whose entries end
        // in a 16-bit id instead of the file's 32-bit image offset.
        var directory = new byte[6 + count * GroupEntrySize];
        ico.AsSpan(0, 6).CopyTo(directory);
        for (var i = 0; i < count; i++)
        {
            ico.AsSpan(6 + i * FileEntrySize, 12).CopyTo(directory.AsSpan(6 + i * GroupEntrySize));
            // Ids are 1-based image indexes, so the id the lookup returns maps back to file entry
            // id - 1.
            BinaryPrimitives.WriteUInt16LittleEndian(directory.AsSpan(6 + i * GroupEntrySize + 12), (ushort)(i + 1));
        }

        var id = NativeMethods.LookupIconIdFromDirectoryEx(directory, true, width, height, 0);
        // Rejects the 0 that signals failure and any id that was never written into the directory.
        if (id < 1 || id > count)
            throw new Win32Exception(NativeMethods.LastError());

        var entry = ico.AsSpan(6 + (id - 1) * FileEntrySize);
        var size = BinaryPrimitives.ReadInt32LittleEndian(entry[8..]);
        var offset = BinaryPrimitives.ReadInt32LittleEndian(entry[12..]);
        // Comparing offset with Length - size avoids the int overflow that offset + size could
        // cause: with Length 1000 and size 200, offset 801 is rejected because 801 > 800.
        if (size <= 0 || offset < 0 || offset > ico.Length - size)
            throw new InvalidDataException("The icon file is truncated.");

        // The range expression copies exactly the chosen image's bytes into a new array for the
        // call.
        var handle = NativeMethods.CreateIconFromResourceEx(
            ico[offset..(offset + size)], (uint)size, true, 0x00030000, width, height, 0);
        return handle != 0 ? handle : throw new Win32Exception(NativeMethods.LastError());
    }

    /// <summary>
    /// A zero handle is skipped, so callers can pass a handle that was never set.
    /// </summary>
    public static void Destroy(nint iconHandle)
    {
        if (iconHandle != 0)
            NativeMethods.DestroyIcon(iconHandle);
    }
}
