using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace TorbeRex.Studio.Core.Security;

/// <summary>
/// Seals and unseals data for the current user on platforms other than
/// Windows, with the help of the system keychain. Windows seals with DPAPI;
/// elsewhere the key is an owner-only file in the user's profile.
/// </summary>
public static partial class UserSeal
{
    [SupportedOSPlatform("macos")]
    private static class Keychain
    {
        /// <summary>
        /// These are read once, when Keychain is first used. A missing exported constant makes
        /// GetConstant throw at that point. None of these are released; they live for the process.
        /// </summary>
        public static readonly nint Class = GetConstant("kSecClass"),
        GenericPassword = CFStr("kSecClassGenericPassword"),
        Service = CFStr("kSecAttrService"),
        Account = CFStr("kSecAttrAccount"),
        Label = CFStr("kSecAttrLabel"),
        ReturnData = CFStr("kSecReturnData"),
        MatchLimit = CFStr("kSecMatchLimit"),
        MatchLimitOne = CFStr("kSecMatchLimitOne"),
        ValueData = CFStr("kSecValueData"),
        Access = CFStr("kSecAttrAccess"),
        Decrypt = CFStr("OSACDecrypt"),
        SearchList = CFStr("kSecMatchSearchList"), UseKeychain = CFStr("kSecUseKeychain"),
        True = GetConstant("kCFBooleanTrue"), KeyCallBacks = GetConstant("kCFTypeDictionaryKeyCallBacks"),
        ValueCallBacks = GetConstant("kCFTypeDictionaryValueCallBacks"), ArrayCallBacks = GetConstant("kCFTypeArrayCallBacks");
    }

    /// <summary>A CFString the process owns, released when disposed.</summary>
    [SupportedOSPlatform("macos")]
    private sealed class CFString(nint value) : IDisposable
    {
        public nint Ref { get; } = value;
        /// <summary>
        /// Only wrap a reference the process created, since Dispose releases it.
        /// </summary>
        public void Dispose() => Acls.CFRelease(Ref);
    }

    /// <summary>Seals data so that only the current user can unseal it.</summary>
    public static byte[] Seal(byte[] plain)
    {
        // DPAPI output has its own format, so data sealed on Windows unseals only on Windows, and
        // the reverse.
        if (OperatingSystem.IsWindows()) return ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        // The nonce, then the tag, then the cipher text.
        var sealedData = new byte[NonceSize + TagSize + plain.Length];
        // A fresh random nonce for each seal keeps a nonce from repeating under the same key. Five
        // bytes of plain text seal to 12 + 16 + 5 = 33 bytes.
        RandomNumberGenerator.Fill(sealedData.AsSpan(0, NonceSize));
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(sealedData.AsSpan(0, NonceSize), plain, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize));
        return sealedData;
    }

    /// <summary>Unseals what <see cref="Seal"/> sealed for this user; anything else throws.</summary>
    public static byte[] Unseal(byte[] sealedData)
    {
        if (OperatingSystem.IsWindows()) return ProtectedData.Unprotect(sealedData, null, DataProtectionScope.CurrentUser);
        // Anything under 28 bytes cannot hold a nonce and a tag. Exactly 28 bytes unseals to an
        // empty array.
        if (sealedData.Length < NonceSize + TagSize) throw new CryptographicException("The sealed data is cut short.");
        var plain = new byte[sealedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        // Decrypt throws a CryptographicException when the tag does not match, for example under
        // another key or after any byte was changed.
        aes.Decrypt(sealedData.AsSpan(0, NonceSize), sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }

    /// <summary>
    /// 12 bytes is the AES-GCM nonce size, and 16 the full tag.
    /// </summary>
    private const int NonceSize = 12, TagSize = 16;

    /// <summary>The user's sealing key: kept by the keychain on macOS, else in an owner-only file.</summary>
    [UnsupportedOSPlatform("windows")]
    private static byte[] Key() => OperatingSystem.IsMacOS() ? KeychainKey() : FileKey();

    [UnsupportedOSPlatform("windows")]
    private static byte[] FileKey()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".torberex");
        var file = Path.Combine(folder, "seal.key");
        if (File.Exists(file)) return File.ReadAllBytes(file);
        Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Written aside and moved in, so two first uses at once still share one key.
        var aside = file + "." + Guid.NewGuid().ToString("N");
        // CreateNew on a unique name, with owner-only read and write from creation, so the key is
        // never written into a file others can read.
        using (var stream = new FileStream(aside, new FileStreamOptions
               { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            stream.Write(RandomNumberGenerator.GetBytes(32));
        // Move does not overwrite, so a second writer gets an IOException, drops its own key and
        // reads the one that won.
        try { File.Move(aside, file); }
        catch (IOException) { File.Delete(aside); }
        // The key is read back from disk rather than returned from memory, so racing callers all
        // use the stored key.
        return File.ReadAllBytes(file);
    }

    /// <summary>The key as a generic password in the login keychain, made on first use.</summary>
    [SupportedOSPlatform("macos")]
    private static byte[] KeychainKey()
    {
        // These texts are not exported symbols, so CFStr creates new strings, and they are
        // released when the method ends.
        using var service = new CFString(CFStr("TorbeRex Studio"));
        using var account = new CFString(CFStr("UserSeal"));
        var query = Dictionary((Keychain.Class, Keychain.GenericPassword), (Keychain.Service, service.Ref), (Keychain.Account, account.Ref),
            (Keychain.ReturnData, Keychain.True), (Keychain.MatchLimit, Keychain.MatchLimitOne));
        try
        {
            // Any status other than 0 is taken as no key, and a new one is made.
            if (Acls.SecItemCopyMatching(query, out var found) == 0)
                try { return Acls.Bytes(found); } finally { Acls.CFRelease(found); }
            var key = RandomNumberGenerator.GetBytes(32);
            // CFDataCreate copies the bytes, so data can be released right after the add.
            var data = Acls.CFDataCreate(0, key, key.Length);
            var item = Dictionary((Keychain.Class, Keychain.GenericPassword), (Keychain.Service, service.Ref), (Keychain.Account, account.Ref),
                (Keychain.Label, service.Ref), (Keychain.ValueData, data));
            var status = Acls.SecItemAdd(item, 0);
            Acls.CFRelease(item);
            Acls.CFRelease(data);
            // The key is returned only once the keychain holds it. A key that was not stored would
            // be remade on the next run, and everything sealed under it would no longer unseal.
            return status == 0 ? key : throw new CryptographicException($"The keychain refused the sealing key ({status}).");
        }
        finally { Acls.CFRelease(query); }
    }

    /// <summary>
    /// The type callbacks make the dictionary retain its keys and values. The caller releases the
    /// returned dictionary.
    /// </summary>
    [SupportedOSPlatform("macos")]
    private static nint Dictionary(params (nint Key, nint Value)[] pairs) =>
        Acls.CFDictionaryCreate(0, [.. pairs.Select(p => p.Key)], [.. pairs.Select(p => p.Value)], pairs.Length, Keychain.KeyCallBacks, Keychain.ValueCallBacks);

    /// <summary>A Security or CoreFoundation constant by name: the callback tables are
    /// structures passed by address, the rest are references read from the symbol.</summary>
    [SupportedOSPlatform("macos")]
    private static nint GetConstant(string symbol)
    {
        var address = Acls.Export(symbol);
        if (address == 0) throw new EntryPointNotFoundException(symbol);
        // This rule depends on the name alone: only symbols ending in "CallBacks" are passed by
        // address.
        return symbol.EndsWith("CallBacks", StringComparison.Ordinal) ? address : Marshal.ReadIntPtr(address);
    }

    /// <summary>The keychain's own string for a Security symbol's name, else a new CFString of the text.</summary>
    [SupportedOSPlatform("macos")]
    private static nint CFStr(string text) =>
        Acls.Export(text) is var address and not 0 ? Marshal.ReadIntPtr(address) : Acls.CFStringCreateWithCString(0, text, Acls.Utf8);
}
