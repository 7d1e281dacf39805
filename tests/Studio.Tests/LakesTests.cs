using TorbeRex.Studio.Core;
using TorbeRex.Studio.Core.Lakes;
using Xunit;

namespace Studio.Tests;

public class LakesTests
{
    [Fact]
    public void FolderLakeUnderTheProjectMovesWithIt()
    {
        // A folder lake inside the project's .torberex folder collapses to ProjectLakeUrl, so the
        // same URL expands to whichever project directory is given.
        Assert.Equal(LakeAddress.ProjectLakeUrl, LakeAddress.Folder("/p/x/.torberex/lake", "/p/x/"));
        Assert.Equal("lake://folder//q/.torberex/lake", LakeAddress.Expand(LakeAddress.ProjectLakeUrl, "/q"));
        Assert.Equal("/q/.torberex/lake", LakeAddress.Display(LakeAddress.ProjectLakeUrl, "/q"));
        // Outside the project directory the folder keeps its absolute path, and the other
        // LakeParts fields stay null.
        Assert.Equal(new LakeParts("folder", "/data/lake", null, null, null, null, null), LakeAddress.Parse(LakeAddress.Folder("/data/lake", "/p")));
    }

    [Theory]
    [InlineData(LakeStorageKind.Folder, "/data/files", null, null, null, "/data/files", null)]
    [InlineData(LakeStorageKind.S3, "b/lake", "http://minio:9000", "eu-west-1", null, "s3://b/lake?endpoint=http://minio:9000&region=eu-west-1", "minio")]
    [InlineData(LakeStorageKind.S3, "b/lake", null, "eu-west-1", null, "s3://b/lake?region=eu-west-1", "s3.eu-west-1.amazonaws.com")]
    [InlineData(LakeStorageKind.Azure, "c/lake", null, null, "acct", "az://acct.blob.core.windows.net/c/lake", "acct.blob.core.windows.net")]
    [InlineData(LakeStorageKind.Abfss, "c@acct.dfs.core.windows.net/lake", null, null, null, "abfss://c@acct.dfs.core.windows.net/lake", "acct.dfs.core.windows.net")]
    [InlineData(LakeStorageKind.Gcs, "b/lake", null, null, null, "gs://b/lake", "storage.googleapis.com")]
    public void SqliteLakeParsesBackToItsFieldsForEachStorage(LakeStorageKind kind, string path, string? endpoint, string? region, string? account, string storage, string? host)
    {
        // Storage builds the data URL for each kind: S3 adds endpoint and region as query
        // parameters, Azure builds the blob host from the account, and a folder stays a plain
        // path.
        Assert.Equal(storage, LakeAddress.Storage(kind, path, endpoint, region, account));
        // The catalog file lies in the project directory, so its path comes back through
        // ${PROJECT_DIR}.
        string url = LakeAddress.Sqlite("/p/cat.sqlite", storage, "/p");
        Assert.Equal(new LakeParts("sqlite", "${PROJECT_DIR}/cat.sqlite", null, null, null, null, storage), LakeAddress.Parse(url));
        // Hosts gives the endpoint's host, the regional S3 host or the cloud service's host, and
        // nothing for a local folder. In these cases OffMachine is true just when a host exists.
        Assert.Equal(host is null ? [] : [host], LakeAddress.Hosts(url));
        Assert.Equal(host is not null, LakeAddress.OffMachine(url));
    }

    [Fact]
    public void PostgresLakeParsesBackAndReads()
    {
        string url = LakeAddress.Postgres("db.example:5433", "sales", "lake", "gs://b/x");
        Assert.Equal(new LakeParts("postgres", null, "db.example", 5433, "sales", "lake", "gs://b/x"), LakeAddress.Parse(url));
        // Hosts lists the database server before the storage host.
        Assert.Equal(["db.example", "storage.googleapis.com"], LakeAddress.Hosts(url));
        Assert.Equal("PostgreSQL sales.lake on db.example:5433, data in Google Cloud Storage gs://b/x on storage.googleapis.com",
            LakeAddress.Display(url));
        // StorageText shows ProjectDir as <project>.
        Assert.Equal("folder <project>/files", LakeAddress.StorageText(LakeAddress.ProjectDir + "/files"));
    }

    [Fact]
    public void CatalogOnShareIsRefusedAndSplit()
    {
        // A UNC path counts as a share. A catalog there is refused with lake-catalog-on-share, and
        // the lake counts as off the machine.
        string shared = LakeAddress.Folder(@"\\srv\share\lake");
        Assert.True(LakeAddress.CatalogOnShare(shared, null));
        Assert.True(LakeAddress.OffMachine(shared));
        Assert.Equal("lake-catalog-on-share", LakeAddress.CatalogOnShareError(shared, null).Code);
        // LocalCatalogFolder puts the catalog under the user's lake catalogs folder, with a
        // different folder for each project directory even when the lake name is the same.
        string local = LakeAddress.LocalCatalogFolder("Lake", "/p")!;
        Assert.StartsWith(StudioPaths.LakeCatalogs, local);
        Assert.NotEqual(local, LakeAddress.LocalCatalogFolder("Lake", "/q"));
        // SplitFromShare keeps the data on the share and moves the catalog into the local folder
        // as catalog.sqlite, so the split address no longer has its catalog on a share.
        string split = LakeAddress.SplitFromShare(@"\\srv\share\lake", local)!;
        Assert.Equal(@"\\srv\share\lake", LakeAddress.Parse(split).Storage);
        Assert.False(LakeAddress.CatalogOnShare(split, null));
        Assert.Equal(Path.Join(local, "catalog.sqlite"), LakeAddress.SqliteCatalog(split, null));
    }

    /// <summary>
    /// Taken names compare without regard to case, so with "lake" and "Lake 2" taken, the first
    /// free name is "Lake 3".
    /// </summary>
    [Theory]
    [InlineData("Lake", "Other", "Lake")]
    [InlineData("Lake", "lake|Lake 2", "Lake 3")]
    public void FreeNameSkipsTakenNames(string wanted, string taken, string free) =>
        Assert.Equal(free, LakeAddress.FreeName(wanted, taken.Split('|')));

    [Theory]
    [InlineData("s3://b/x")]
    [InlineData("lake://postgres/h/db")]
    public void NotALakeIsRefused(string url)
    {
        Assert.False(LakeAddress.IsLake(url));
        var e = Assert.Throws<LakeException>(() => LakeAddress.Parse(url));
        Assert.Equal("lake-not-address", e.Error!.Code);
    }

    [Fact]
    public void LakeRecordsAndErrors()
    {
        // Name puts the schema and a dot in front when there is a schema.
        Assert.Equal("main.t", new LakeTable("main", "t", 0, 0, 0, null).Name);
        Assert.Equal("t", new LakeTable(null, "t", 0, 0, 0, null).Name);
        var e = new LakeException("no key", "lake-key", credentialKey: "s3://b");
        Assert.Equal("s3://b", e.CredentialKey);
        // The error serializes to its code and message, with a null fix.
        Assert.Equal("""{"code":"lake-key","message":"no key","fix":null}""", e.Error!.ToJson()!.ToJsonString());
    }

    [Fact]
    public void CredentialIsSealedStoredAndFound()
    {
        // The store file does not exist yet, so Find returns null.
        string store = Path.Join(Directory.CreateTempSubdirectory().FullName, "store.json");
        Assert.Null(CredentialStore.Find("s3://b", store));
        string sealedKey = CredentialStore.Seal("pw")!;
        // The sealed text does not contain the secret; Find unseals it again when reading the
        // store.
        Assert.DoesNotContain("pw", sealedKey);
        File.WriteAllText(store, "[" + string.Join(",",
            Entry("s3://b", sealedKey), Entry("s3://b/lake", CredentialStore.Seal("deeper")!), Entry("gs://c", "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")) + "]");
        Assert.Equal(new CredentialStore.Entry("s3://b", "key", "me", "pw", null), CredentialStore.Find("s3://b/other/", store));
        Assert.Equal("deeper", CredentialStore.Find("s3://b/lake/t", store)!.Secret);
        Assert.Null(CredentialStore.Find("s3://bb", store));
        // An entry whose secret cannot be unsealed is still found, with Secret null and Problem
        // set.
        var broken = CredentialStore.Find("gs://c/x", store)!;
        Assert.Null(broken.Secret);
        Assert.NotNull(broken.Problem);
        Assert.StartsWith(StudioPaths.UserLocal, CredentialStore.StorePath());
    }

    /// <summary>
    /// In a $$ raw string, single braces are literal JSON and double braces interpolate.
    /// </summary>
    private static string Entry(string source, string secret) =>
        $$"""{"source":"{{source}}","auth":"key","user":"me","secret":"{{secret}}"}""";

    [Theory]
    [InlineData("s3://b/x?region=r", "env:LAKE_KEY", "02:00 Europe/Berlin", "S3 s3://b/x on s3.r.amazonaws.com", "key from environment variable LAKE_KEY", "daily at 02:00 Europe/Berlin (W. Europe Standard Time)")]
    [InlineData("", "", "", "no target", "not encrypted", "no schedule")]
    [InlineData("/backups", "sealed", "03:30", "folder /backups", "key in the credential store", "daily at 03:30")]
    public void BackupTexts(string target, string key, string time, string targetText, string keyText, string schedule)
    {
        // Only target, key and time vary. An empty key reads as not encrypted, env: names an
        // environment variable, and sealed points to the credential store. A time zone name is
        // shown along with its Windows zone id.
        var b = new StudioBackup("Lake", LakeAddress.ProjectLakeUrl, "nightly", target, "", "", key, time, null, null, null, null, "", "", []);
        Assert.Equal((targetText, keyText, schedule), (b.TargetSource, b.KeySource, b.ScheduleText));
    }
}
