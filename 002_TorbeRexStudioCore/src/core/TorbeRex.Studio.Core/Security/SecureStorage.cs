using System.Runtime.Versioning;

namespace TorbeRex.Studio.Core.Security;

/// <summary>
/// Seals and unseals data for the current user on platforms other than
/// Windows, with the help of the system keychain.
/// </summary>
[UnsupportedOSPlatform("windows")]
public static partial class UserSeal
{
    private static class Keychain
    {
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
    private sealed class CFString(nint value) : IDisposable
    {
        public nint Ref { get; } = value;
        public void Dispose() => Acls.CFRelease(Ref);
    }
}
