/*
 * Runs the AWS catalog against a local moto server. MotoFixture starts the server on a free port
 * and waits until it accepts connections. It then runs a boto3 script that creates an IAM user
 * with an access key, plus the bucket, Glue table, Redshift cluster and RDS instance the tests
 * expect to see listed. The fixture is shared by every test in AwsTests through IClassFixture, and
 * its Keys hold the key id and secret the script prints. The tests check what
 * AwsCatalog.ItemsAsync lists and reports as problems, how RdsItem maps engines and statuses, and
 * where Credentials takes its keys from.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Amazon.RDS.Model;
using Amazon.Runtime;
using TorbeRex.Studio.Core.Queries;
using Xunit;

namespace Studio.Tests;

/// <summary>moto's server on a free port, checking signatures, holding a bucket, a Glue table, a Redshift cluster and an RDS instance.</summary>
public sealed class MotoFixture : IDisposable
{
    /// <summary>
    /// The script runs as python3 -c with the server URL as its only argument. It creates the IAM
    /// user in us-east-1 but the resources in eu-west-1, the region the tests query. It ends by
    /// printing the key id and secret on one line.
    /// </summary>
    const string Setup = """
        import boto3, json, sys
        u = sys.argv[1]
        iam = boto3.client("iam", endpoint_url=u, region_name="us-east-1", aws_access_key_id="x", aws_secret_access_key="x")
        iam.create_user(UserName="studio")
        iam.put_user_policy(UserName="studio", PolicyName="all", PolicyDocument=json.dumps(
            {"Version": "2012-10-17", "Statement": [{"Effect": "Allow", "Action": "*", "Resource": "*"}]}))
        k = iam.create_access_key(UserName="studio")["AccessKey"]
        kw = dict(endpoint_url=u, region_name="eu-west-1", aws_access_key_id=k["AccessKeyId"], aws_secret_access_key=k["SecretAccessKey"])
        boto3.client("s3", **kw).create_bucket(Bucket="sales", CreateBucketConfiguration={"LocationConstraint": "eu-west-1"})
        glue = boto3.client("glue", **kw)
        glue.create_database(DatabaseInput={"Name": "lake"})
        glue.create_table(DatabaseName="lake", TableInput={"Name": "orders", "StorageDescriptor": {"Location": "s3://sales/orders/"}})
        boto3.client("redshift", **kw).create_cluster(ClusterIdentifier="wh", NodeType="dc2.large", MasterUsername="admin",
            MasterUserPassword="Passw0rd!", DBName="dev")
        boto3.client("rds", **kw).create_db_instance(DBInstanceIdentifier="pg", DBInstanceClass="db.t3.micro", Engine="postgres",
            DBName="shop", MasterUsername="admin", MasterUserPassword="Passw0rd!", AllocatedStorage=20)
        print(k["AccessKeyId"], k["SecretAccessKey"])
        """;

    /// <summary>
    /// Dispose kills this process together with its child processes.
    /// </summary>
    readonly Process moto;
    public string Url { get; }
    public string[] Keys { get; }

    public MotoFixture()
    {
        // Binding port 0 lets the operating system pick a free port. The listener is stopped at
        // once so that moto can bind the same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        var start = new ProcessStartInfo("moto_server", $"-H 127.0.0.1 -p {port}") { RedirectStandardError = true, RedirectStandardOutput = true };
        // flask_cors unpacked from Debian's python3-flask-cors by .ci/run; the first three calls set up IAM unsigned.
        start.Environment["PYTHONPATH"] = Path.Combine(TestHome.Real,
            ".cache/flask-cors/usr/lib/python3/dist-packages");
        start.Environment["INITIAL_NO_AUTH_ACTION_COUNT"] = "3";
        moto = Process.Start(start)!;
        // The handlers discard every line. Reading both streams asynchronously keeps moto from
        // blocking on a full pipe.
        moto.OutputDataReceived += (_, _) => { };
        moto.ErrorDataReceived += (_, _) => { };
        moto.BeginOutputReadLine();
        moto.BeginErrorReadLine();
        // Polls for a TCP connection every 200 ms. After 150 failed tries (about 30 s), or once
        // moto has exited, the exception filter stops matching and the SocketException escapes,
        // failing the fixture.
        for (var tries = 0; ; tries++)
            try { using var _ = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) when (tries < 150 && !moto.HasExited) { Thread.Sleep(200); }
        var python = Process.Start(new ProcessStartInfo("python3", ["-c", Setup, Url]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Standard output is read asynchronously while standard error is read to the end, so
        // neither pipe can fill up and stall the script.
        var output = python.StandardOutput.ReadToEndAsync();
        var errors = python.StandardError.ReadToEnd();
        python.WaitForExit();
        // Split() with no arguments splits on whitespace, so index 0 is the key id and index 1 the
        // secret. A non-zero exit code throws with the script's error output instead.
        Keys = python.ExitCode == 0 ? output.Result.Split() : throw new InvalidOperationException(errors);
    }

    public void Dispose()
    {
        moto.Kill(true);
        moto.Dispose();
    }
}

/// <summary>
/// xUnit injects the one shared MotoFixture, so both listing tests see the same server and the same
/// resources.
/// </summary>
public class AwsTests(MotoFixture moto) : IClassFixture<MotoFixture>
{
    [Fact]
    public async Task ItemsAsync_ListsEachSourceWithItsConnectionValues_AndRedshiftServerlessAmongProblems()
    {
        // A null profile with explicit keys. The last argument points every client at moto.
        var (items, problems) = await AwsCatalog.ItemsAsync(AwsCatalog.Credentials(null, moto.Keys[0], moto.Keys[1]), "eu-west-1", moto.Url);

        // ToDictionary throws on a duplicate Kind, so this line also checks that each kind appears
        // once.
        var byKind = items.ToDictionary(i => i.Kind);
        Assert.Equal("sales", byKind["S3 bucket"].Values["bucket"]);
        Assert.Equal(("orders", "lake", "s3://sales/orders/", moto.Url),
            (byKind["Glue table"].Name, byKind["Glue table"].Values["database"], byKind["Glue table"].Values["location"], byKind["Glue table"].Values["endpoint"]));
        var cluster = byKind["Redshift cluster"];
        Assert.Equal(("wh", "dev", "5439", null), (cluster.Name, cluster.Values["database"], cluster.Values["port"], cluster.Note));
        Assert.StartsWith("wh.", cluster.Values["server"]);
        var instance = byKind["RDS instance"];
        Assert.Equal(("pg", "PostgreSQL", "shop", "5432"), (instance.Name, instance.SourceKind, instance.Values["database"], instance.Values["port"]));
        // Assert.Single requires exactly one problem: only the Redshift Serverless listing fails
        // against this server, and its message starts with the service name.
        Assert.StartsWith("Redshift Serverless: ", Assert.Single(problems));
    }

    [Fact]
    public async Task ItemsAsync_WithAWrongSecret_ReportsEachRefusedService()
    {
        // The key id is valid but the secret is not, so the signature check refuses each signed
        // call.
        var (items, problems) = await AwsCatalog.ItemsAsync(AwsCatalog.Credentials(null, moto.Keys[0], "wrong"), "eu-west-1", moto.Url);

        // Only the Glue, Redshift and RDS items must be missing; the S3 bucket is left out of this
        // check.
        Assert.DoesNotContain(items, i => i.Kind is "Glue table" or "Redshift cluster" or "RDS instance");
        foreach (var service in new[] { "Glue", "Redshift", "RDS" })
            Assert.Contains(problems, p => p.StartsWith($"{service}: ") && p.Contains("signature"));
    }

    /// <summary>
    /// Engines map to source kinds by family. Aurora variants follow their base engine, SQL Server
    /// editions share one kind, and an unknown engine passes through unchanged.
    /// </summary>
    [Theory]
    [InlineData("postgres", "PostgreSQL")]
    [InlineData("aurora-postgresql", "PostgreSQL")]
    [InlineData("aurora-mysql", "MySQL")]
    [InlineData("sqlserver-ex", "SqlServer")]
    [InlineData("oracle-ee", "Oracle")]
    [InlineData("db2-se", "db2-se")]
    public void RdsItem_ConnectsAsItsEnginesKind(string engine, string kind) =>
        Assert.Equal(kind, AwsCatalog.RdsItem(new DBInstance { Engine = engine, DBInstanceStatus = "available" }, "eu-west-1").SourceKind);

    /// <summary>
    /// A status other than available ends up as the item's Note.
    /// </summary>
    [Fact]
    public void RdsItem_NotAvailable_NotesItsStatus() =>
        Assert.Equal("stopped", AwsCatalog.RdsItem(new DBInstance { Engine = "mysql", DBInstanceStatus = "stopped" }, "eu-west-1").Note);

    [Fact]
    public void Credentials_ComeFromKeysFirst_ThenFromTheProfileFile()
    {
        // The two environment variables point the SDK's profile readers at files in a temp folder.
        var dir = Directory.CreateTempSubdirectory("aws-profiles").FullName;
        var file = Path.Combine(dir, "credentials");
        File.WriteAllText(file, "[studio]\naws_access_key_id = AKIDPROFILE\naws_secret_access_key = fromfile\nregion = eu-north-1\n");
        Environment.SetEnvironmentVariable("AWS_SHARED_CREDENTIALS_FILE", file);
        Environment.SetEnvironmentVariable("AWS_CONFIG_FILE", Path.Combine(dir, "config"));

        // Profiles lists each profile with its region, here read from the region line in the
        // credentials file.
        Assert.Contains(("studio", "eu-north-1"), AwsCatalog.Profiles());
        Assert.Equal("AKIDPROFILE", AwsCatalog.Credentials("studio", null, null).GetCredentials().AccessKey);
        // Explicit keys win over the named profile.
        Assert.Equal("AKIDKEYS", AwsCatalog.Credentials("studio", "AKIDKEYS", "secret").GetCredentials().AccessKey);
        Directory.Delete(dir, true);
    }
}
