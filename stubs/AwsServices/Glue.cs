// Stands in for AWSSDK.Glue: GetDatabases and GetTables over Glue's JSON 1.1 protocol.
using Amazon.Glue.Model;
using Amazon.Runtime;
using AwsServices;

namespace Amazon.Glue
{
    public class AmazonGlueConfig() : AwsServiceConfig("glue", "2017-03-31");

    public class AmazonGlueClient(AWSCredentials creds, AmazonGlueConfig config) : AwsServiceClient(creds, config)
    {
        public Task<GetDatabasesResponse> GetDatabasesAsync(GetDatabasesRequest request, CancellationToken ct = default) =>
            JsonAsync<GetDatabasesResponse>("AWSGlue.GetDatabases", request, ct);

        public Task<GetTablesResponse> GetTablesAsync(GetTablesRequest request, CancellationToken ct = default) =>
            JsonAsync<GetTablesResponse>("AWSGlue.GetTables", request, ct);
    }
}

namespace Amazon.Glue.Model
{
    /// <summary>
    /// Unlike AWSSDK.Glue, this request carries no NextToken or CatalogId, so only the first page
    /// of databases is asked for.
    /// </summary>
    public class GetDatabasesRequest;

    public class GetDatabasesResponse
    {
        public List<Database>? DatabaseList { get; set; }
    }

    public class Database
    {
        public string Name { get; set; } = "";
    }

    public class GetTablesRequest
    {
        public string DatabaseName { get; set; } = "";
    }

    public class GetTablesResponse
    {
        public List<Table>? TableList { get; set; }
    }

    public class Table
    {
        public string Name { get; set; } = "";
        public StorageDescriptor? StorageDescriptor { get; set; }
    }

    public class StorageDescriptor
    {
        public string? Location { get; set; }
    }
}
