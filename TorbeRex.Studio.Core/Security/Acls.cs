/*
 * Binds the macOS CoreFoundation and Security calls through the frameworks' absolute paths. CF
 * strings, data and dictionaries are built to describe keychain items, SecItemCopyMatching and
 * SecItemAdd read and write those items, and Bytes copies a returned CFData into managed memory.
 * Objects from the Create and Copy calls belong to the caller, who frees them with CFRelease.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TorbeRex.Studio.Core.Security;

/// <summary>The CoreFoundation and Security calls the keychain sealing makes on macOS.</summary>
[SupportedOSPlatform("macos")]
internal static partial class Acls
{
    /// <summary>
    /// These absolute paths serve both as LibraryImport targets and for Export's lookups.
    /// </summary>
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string Security = "/System/Library/Frameworks/Security.framework/Security";

    /// <summary>kCFStringEncodingUTF8.</summary>
    public const uint Utf8 = 0x08000100;

    /// <summary>The address of a symbol Security or CoreFoundation exports, or zero.</summary>
    public static nint Export(string symbol) =>
        NativeLibrary.TryGetExport(NativeLibrary.Load(Security), symbol, out var address)
        || NativeLibrary.TryGetExport(NativeLibrary.Load(CoreFoundation), symbol, out address) ? address : 0;

    /// <summary>The bytes a CFData holds.</summary>
    public static byte[] Bytes(nint data)
    {
        // The array is sized from the CFData's length. The byte pointer is valid only while the
        // CFData lives, so the bytes are copied before any release.
        var bytes = new byte[CFDataGetLength(data)];
        Marshal.Copy(CFDataGetBytePtr(data), bytes, 0, bytes.Length);
        return bytes;
    }

    [LibraryImport(CoreFoundation)]
    public static partial void CFRelease(nint cf);

    [LibraryImport(CoreFoundation, StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint CFStringCreateWithCString(nint allocator, string text, uint encoding);

    [LibraryImport(CoreFoundation)]
    public static partial nint CFDictionaryCreate(nint allocator, nint[] keys, nint[] values, nint count, nint keyCallBacks, nint valueCallBacks);

    [LibraryImport(CoreFoundation)]
    public static partial nint CFDataCreate(nint allocator, byte[] bytes, nint length);

    [LibraryImport(CoreFoundation)]
    private static partial nint CFDataGetLength(nint data);

    [LibraryImport(CoreFoundation)]
    private static partial nint CFDataGetBytePtr(nint data);

    /// <summary>
    /// Returns an OSStatus, which is zero on success.
    /// </summary>
    [LibraryImport(Security)]
    public static partial int SecItemCopyMatching(nint query, out nint result);

    [LibraryImport(Security)]
    public static partial int SecItemAdd(nint attributes, nint result);
}
