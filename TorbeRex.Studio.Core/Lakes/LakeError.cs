using System.Text.Json.Nodes;

namespace TorbeRex.Studio.Core.Lakes;

/// <summary>An error with its code, message and fix.</summary>
public sealed record LakeError(string? Code, string? Message, string? Fix)
{
    /// <summary>The error as a JSON object: code, message, fix.</summary>
    public JsonObject? ToJson() => new() { ["code"] = Code, ["message"] = Message, ["fix"] = Fix };
}

/// <summary>A failure the user can act on: carries what to do about it when one exists.</summary>
public sealed class LakeException(string message, string code, string? fix = null, string? credentialKey = null, Exception? inner = null) : Exception(message, inner)
{
    /// <summary>
    /// The error is built on each read, from the Message given to the exception, so its message and
    /// the exception's always agree.
    /// </summary>
    public LakeError? Error => new(code, Message, fix);

    /// <summary>The address a credential is kept against, when the failure names one.</summary>
    public string? CredentialKey => credentialKey;
}
