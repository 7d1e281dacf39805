using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace TorbeRex.Studio.Core.Server;

public class ServerException : Exception
{
    public int? Status { get; }
}

public sealed class ServerSignInNeededException : ServerException
{
    public string Server { get; }
}

public readonly record struct PublishProgress(long Sent, long Total);
