namespace TorbeRex.Studio.Core.Server;

/// <summary>Описание сервера — то, что сервер сообщает о себе.</summary>
public sealed record ServerInfo(string Server, string Authority, string ClientId, string Scope, string RedirectUri, string Version, long? MaxBytes)
{
    /// <summary>Хост службы входа без схемы.</summary>
    public string AuthorityHost => new Uri(Authority).Host;
}

/// <summary>Учётная запись клиента на сервере.</summary>
public sealed record ServerAccount(string Server, string Name, string Email, string Authority)
{
    /// <summary>Учётная запись только по серверу и почте.</summary>
    public ServerAccount(string server, string email) : this(server, "", email, "") { }

    /// <summary>
    /// An empty or null Name falls back to Email. The two-argument constructor sets Name to "", so
    /// an account made from server and email alone always shows its email.
    /// </summary>
    public string Display => string.IsNullOrEmpty(Name) ? Email : Name;
}

/// <summary>Пространство клиента: роль на сервере и то, какие действия она разрешает.</summary>
public sealed record ServerWorkspace(string Name, string Slug, string Domain, string Description, string Role, bool CanPublish, bool CanManage);

/// <summary>Объект пространства.</summary>
public sealed record ServerItem(string Name, string Slug, string Kind, int Version, DateTimeOffset? PublishedAt, string PublishedBy, long Bytes, string Url);

/// <summary>Версия объекта с её сообщением.</summary>
public sealed record ServerItemVersion(int N, DateTimeOffset? PublishedAt, string PublishedBy, long Bytes, string Sha256, string Message, ServerChangeSource By);

/// <summary>Где сделана версия: опубликована из студии или изменена в веб-просмотре сервера.</summary>
public enum ServerChangeSource { Studio, WebView }

/// <summary>Опубликованный объект — ответ сервера на приём.</summary>
public sealed record PublishedItem(string Name, string Slug, int Version, string Url);

/// <summary>Ответ приёма проекта — опубликованный объект плюс версия, размер и хеш файла.</summary>
public sealed record PublishResult(PublishedItem Item, int Version, long Bytes, string Sha256);

/// <summary>Полная публикация проекта: ответ сервера и пакет, собранный клиентом.</summary>
public sealed record ProjectPublish(PublishResult Result, TorbeRex.Studio.Core.Project.ShareResult Package);
