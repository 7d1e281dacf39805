/*
 * Finds the data sources in one AWS region and turns each into an AwsItem that carries the
 * connection values for its kind of source. Callers get credentials from Credentials, which tries
 * explicit keys first, then a profile from the store that Profiles lists, then the SDK's default
 * chain. They pass those credentials and a region to ItemsAsync, which queries S3, Glue, Redshift,
 * Redshift Serverless and RDS all at once. Each service runs inside its own catch, so a failure
 * becomes a line in Problems while the other services keep adding items. GlueItem and RdsItem map
 * a single SDK record to an item.
 */
using Amazon;
using Amazon.Glue;
using Amazon.RDS;
using Amazon.Redshift;
using Amazon.RedshiftServerless;
using Amazon.Runtime;
using Amazon.Runtime.CredentialManagement;
using Amazon.S3;

namespace TorbeRex.Studio.Core.Queries;

/// <summary>
/// Lists the data sources an AWS account holds in one region: S3 buckets,
/// Glue tables, Redshift clusters and serverless workgroups, and RDS
/// instances.
/// </summary>
public static class AwsCatalog
{
    /// <summary>
    /// These labels are the same Kind strings that ItemsAsync gives its items, in the order the
    /// services are queried.
    /// </summary>
    public static readonly string[] Kinds =
        ["S3 bucket", "Glue table", "Redshift cluster", "Redshift Serverless workgroup", "RDS instance"];

    /// <summary>
    /// Region system names that Configure passes to RegionEndpoint.GetBySystemName.
    /// </summary>
    public static readonly string[] Regions =
    [
        "us-east-1", "us-east-2", "us-west-1", "us-west-2", "ca-central-1",
        "eu-west-1", "eu-west-2", "eu-west-3", "eu-central-1", "eu-north-1", "eu-south-1",
        "ap-south-1", "ap-southeast-1", "ap-southeast-2", "ap-northeast-1", "ap-northeast-2", "ap-northeast-3",
        "sa-east-1", "me-south-1", "af-south-1",
    ];

    /// <summary>The profiles in the user's AWS credential files, with each one's region.</summary>
    public static List<(string Name, string Region)> Profiles()
    {
        var profiles = new List<(string Name, string Region)>();
        // A profile without a region gets an empty string, so callers never see a null region.
        foreach (var profile in new CredentialProfileStoreChain().ListProfiles())
            profiles.Add((profile.Name, profile.Region?.SystemName ?? ""));
        return profiles;
    }

    /// <summary>
    /// Credentials from keys when both are given, else from the named
    /// profile, else from the environment's defaults.
    /// </summary>
    public static AWSCredentials Credentials(string? profile, string? accessKey, string? secretKey)
    {
        // Keys are used only when both are present; a lone access key falls through to the
        // profile.
        if (!string.IsNullOrEmpty(accessKey) && !string.IsNullOrEmpty(secretKey))
            return new BasicAWSCredentials(accessKey, secretKey);
        // An unknown profile name does not throw: it falls through to the SDK's default chain.
        if (!string.IsNullOrEmpty(profile)
            && new CredentialProfileStoreChain().TryGetAWSCredentials(profile, out var fromProfile))
            return fromProfile;
        return FallbackCredentialsFactory.GetCredentials();
    }

    /// <summary>
    /// Everything found in the region, all services asked at once. A
    /// service that fails is reported among the problems and the others
    /// still answer.
    /// </summary>
    public static async Task<(List<AwsItem> Items, List<string> Problems)> ItemsAsync(
        AWSCredentials creds, string region, string? endpoint = null, CancellationToken ct = default)
    {
        // Both lists are written by service tasks that run concurrently, so every write goes
        // through Add or the lock in List.
        var items = new List<AwsItem>();
        var problems = new List<string>();

        // With a custom endpoint, ServiceURL stands in for the regional endpoint, and
        // AuthenticationRegion keeps request signing tied to the chosen region.
        T Configure<T>(T config) where T : ClientConfig
        {
            config.RegionEndpoint = RegionEndpoint.GetBySystemName(region);
            if (!string.IsNullOrEmpty(endpoint))
            {
                config.ServiceURL = endpoint;
                config.AuthenticationRegion = region;
            }
            return config;
        }

        void Add(AwsItem item)
        {
            lock (items) items.Add(item);
        }

        // Every exception is caught here, cancellation included, so a cancelled token shows up as
        // a problem such as "S3: ..." rather than ending ItemsAsync.
        async Task List(string service, Func<Task> list)
        {
            try
            {
                await list();
            }
            catch (Exception e)
            {
                lock (problems) problems.Add($"{service}: {e.Message}");
            }
        }

        // List never throws, so WhenAll always completes normally once all five services have
        // finished.
        await Task.WhenAll(
            List("S3", async () =>
            {
                // Path-style addressing is switched on only for a custom endpoint, which puts the
                // bucket name in the path instead of in the host name.
                using var s3 = new AmazonS3Client(creds,
                    Configure(new AmazonS3Config { ForcePathStyle = !string.IsNullOrEmpty(endpoint) }));
                // Each bucket returned is labelled with the requested region, whatever region the
                // bucket itself is in.
                var response = await s3.ListBucketsAsync(ct);
                foreach (var bucket in response.Buckets ?? [])
                    Add(new AwsItem("S3 bucket", bucket.BucketName, $"s3://{bucket.BucketName}", region, "AmazonS3",
                        new() { ["bucket"] = bucket.BucketName }, null));
            }),
            List("Glue", async () =>
            {
                using var glue = new AmazonGlueClient(creds, Configure(new AmazonGlueConfig()));
                var databases = await glue.GetDatabasesAsync(new Amazon.Glue.Model.GetDatabasesRequest(), ct);
                var names = (databases.DatabaseList ?? []).Select(d => d.Name).ToList();
                // Tables are fetched one database at a time. If one database fails, the rest of
                // the Glue listing stops, but the tables already added are kept.
                foreach (var name in names)
                {
                    var tables = await glue.GetTablesAsync(new Amazon.Glue.Model.GetTablesRequest { DatabaseName = name }, ct);
                    foreach (var table in tables.TableList ?? [])
                        Add(GlueItem(name, table, region, endpoint));
                }
            }),
            List("Redshift", async () =>
            {
                using var redshift = new AmazonRedshiftClient(creds, Configure(new AmazonRedshiftConfig()));
                var response = await redshift.DescribeClustersAsync(new Amazon.Redshift.Model.DescribeClustersRequest(), ct);
                // A cluster with no endpoint yields the detail ":" and an empty server. Any status
                // other than "available" becomes the item's note.
                foreach (var cluster in response.Clusters ?? [])
                    Add(new AwsItem("Redshift cluster", cluster.ClusterIdentifier,
                        $"{cluster.Endpoint?.Address}:{cluster.Endpoint?.Port}", region, "AmazonRedshift",
                        new()
                        {
                            ["server"] = cluster.Endpoint?.Address ?? "",
                            ["port"] = $"{cluster.Endpoint?.Port}",
                            ["database"] = cluster.DBName ?? "",
                        },
                        cluster.ClusterStatus == "available" ? null : cluster.ClusterStatus));
            }),
            List("Redshift Serverless", async () =>
            {
                using var serverless = new AmazonRedshiftServerlessClient(creds, Configure(new AmazonRedshiftServerlessConfig()));
                var response = await serverless.ListWorkgroupsAsync(new Amazon.RedshiftServerless.Model.ListWorkgroupsRequest(), ct);
                // Workgroups connect as the same source kind as clusters, but they carry no
                // database value.
                foreach (var workgroup in response.Workgroups ?? [])
                    Add(new AwsItem("Redshift Serverless workgroup", workgroup.WorkgroupName,
                        $"{workgroup.Endpoint?.Address}:{workgroup.Endpoint?.Port}", region, "AmazonRedshift",
                        new()
                        {
                            ["server"] = workgroup.Endpoint?.Address ?? "",
                            ["port"] = $"{workgroup.Endpoint?.Port}",
                        },
                        null));
            }),
            List("RDS", async () =>
            {
                using var rds = new AmazonRDSClient(creds, Configure(new AmazonRDSConfig()));
                var response = await rds.DescribeDBInstancesAsync(new Amazon.RDS.Model.DescribeDBInstancesRequest(), ct);
                foreach (var instance in response.DBInstances ?? [])
                    Add(RdsItem(instance, region));
            }));

        // Items arrive in completion order, so they are interleaved across services rather than
        // grouped in service order.
        return (items, problems);
    }

    /// <summary>A Glue table, read through Athena.</summary>
    public static AwsItem GlueItem(string db, Amazon.Glue.Model.Table t, string region, string? endpoint)
    {
        // A table with no storage location gets an empty location string and still gets listed.
        var location = t.StorageDescriptor?.Location ?? "";
        var values = new Dictionary<string, string>
        {
            ["database"] = db,
            ["table"] = t.Name,
            ["location"] = location,
        };
        // The custom endpoint is passed along so that the Athena connection can reach the same
        // endpoint.
        if (!string.IsNullOrEmpty(endpoint)) values["endpoint"] = endpoint;
        return new AwsItem("Glue table", t.Name, $"{db} · {location}", region, "AmazonAthena", values, null);
    }

    /// <summary>An RDS instance, connected to as its engine's kind of database.</summary>
    public static AwsItem RdsItem(Amazon.RDS.Model.DBInstance d, string region)
    {
        var engine = d.Engine ?? "";
        // Order matters here: "aurora-postgresql" is tested before bare "aurora", so it maps to
        // PostgreSQL, while "aurora-mysql" maps to MySQL. An engine that matches none of the
        // cases, such as "db2-se", is kept as it is.
        var sourceKind = engine switch
        {
            _ when engine.StartsWith("postgres", StringComparison.OrdinalIgnoreCase) => "PostgreSQL",
            _ when engine.StartsWith("aurora-postgresql", StringComparison.OrdinalIgnoreCase) => "PostgreSQL",
            _ when engine.StartsWith("mysql", StringComparison.OrdinalIgnoreCase)
                || engine.StartsWith("mariadb", StringComparison.OrdinalIgnoreCase)
                || engine.StartsWith("aurora", StringComparison.OrdinalIgnoreCase) => "MySQL",
            _ when engine.StartsWith("sqlserver", StringComparison.OrdinalIgnoreCase) => "SqlServer",
            _ when engine.StartsWith("oracle", StringComparison.OrdinalIgnoreCase) => "Oracle",
            _ => engine,
        };
        // For example, engine "postgres" gives a detail like "postgres host". The port is empty
        // when the instance has no endpoint.
        return new AwsItem("RDS instance", d.DBInstanceIdentifier, $"{engine} {d.Endpoint?.Address}", region, sourceKind,
            new()
            {
                ["server"] = d.Endpoint?.Address ?? "",
                ["port"] = $"{d.Endpoint?.Port}",
                ["database"] = d.DBName ?? "",
            },
            d.DBInstanceStatus == "available" ? null : d.DBInstanceStatus);
    }
}
