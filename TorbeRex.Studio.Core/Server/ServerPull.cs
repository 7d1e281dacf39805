using TorbeRex.Studio.Core.Project;

namespace TorbeRex.Studio.Core.Server;

/// <summary>
/// Puts a published version of an item onto the drive, from the server.
/// </summary>
public static class ServerPull
{
    /// <summary>
    /// Waits for the server to hold the version, downloads it and applies
    /// it to the project's working folder.
    /// </summary>
    public static PullResult PullPages(StudioProject project, string openbimodel, PublishedTo published, int version)
    {
        // The server is the first one Studio knows, not the one in the published record; that one
        // appears only in the error.
        var settings = ServerSettings.Load()
            ?? throw new InvalidOperationException("No server is known: that version of the item has no record of where it was published");
        var session = ServerSession.Of(settings, out _);
        if (session is null)
            throw ServerSession.NoSession(settings);

        if (UI.Server.ReadIndex(session, out _, out var report) is { } indexError)
            throw new InvalidOperationException("Could not read this server - " + indexError);

        // The server may still be settling the version: wait a while for it to appear.
        var vn = int.Parse(report.HighWaterMark);
        var wait = Wait.For(10, 240);
        while (vn < version)
        {
            if (!wait.Go())
                throw new InvalidOperationException($"version {version} of this item is not on the server at {published.Server} - it has {vn}");
            // Waits ten seconds between reads, blocking this thread. The loop ends once the
            // high-water mark reaches the version.
            Thread.Sleep(10_000);
            if (UI.Server.ReadIndex(session, out _, out report) is { } error)
                throw new InvalidOperationException("Could not read this server - " + error);
            vn = int.Parse(report.HighWaterMark);
        }

        // When the index names no archive version this is -1, so DownloadArchive refuses every
        // version without a request.
        var expected = report.ArchiveVersion ?? -1;
        if (UI.Server.DownloadArchive(settings, session, published.Workspace, version, expected,
                out _, out _) is not { } zip)
            throw new InvalidOperationException($"This version of {published.Item} could not be downloaded while the catalog says {expected}");

        var outcome = Views.WorkbookRefreshment.Apply(project, zip, scope: null);
        if (outcome.Refreshment is not Views.WorkbookRefreshment.Outcome.Refreshed { BytesRecorded: not null })
            throw new InvalidOperationException(
                $"the files for {Path.GetFileName(openbimodel)} have not arrived at the working folder");

        // Overwritten and Kept are always empty here. Pages are read after the apply, from what
        // now lies in the working folder.
        return new(version,
            [.. outcome.Files.Added], [.. outcome.Files.Changed],
            [.. outcome.Files.Removed], [], [],
            PublishedTo.PagesOf(Path.Combine(project.State.Folder, "reports")));
    }
}
