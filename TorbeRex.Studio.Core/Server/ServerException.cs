/*
 * Server errors carry an optional status code; the sign-in error fixes it at 401 and keeps the
 * server name.
 */
namespace TorbeRex.Studio.Core.Server;

public class ServerException(string message, int? status = null, Exception? inner = null) : Exception(message, inner)
{
    /// <summary>
    /// Null when the caller passed no status.
    /// </summary>
    public int? Status { get; } = status;
}

public sealed class ServerSignInNeededException(string server)
    : ServerException($"Sign in to {server} first.", 401)
{
    public string Server { get; } = server;
}

public readonly record struct PublishProgress(long Sent, long Total);
