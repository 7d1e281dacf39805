// Stands in for AWSSDK.RedshiftServerless: ListWorkgroups over Redshift Serverless's JSON 1.1 protocol.
using Amazon.RedshiftServerless.Model;
using Amazon.Runtime;
using AwsServices;

namespace Amazon.RedshiftServerless
{
    public class AmazonRedshiftServerlessConfig() : AwsServiceConfig("redshift-serverless", "2021-04-21");

    public class AmazonRedshiftServerlessClient(AWSCredentials creds, AmazonRedshiftServerlessConfig config)
        : AwsServiceClient(creds, config)
    {
        public Task<ListWorkgroupsResponse> ListWorkgroupsAsync(ListWorkgroupsRequest request, CancellationToken ct = default) =>
            JsonAsync<ListWorkgroupsResponse>("RedshiftServerless.ListWorkgroups", request, ct);
    }
}

namespace Amazon.RedshiftServerless.Model
{
    /// <summary>
    /// Unlike AWSSDK.RedshiftServerless, this request carries no NextToken, so only the first page
    /// of workgroups is fetched.
    /// </summary>
    public class ListWorkgroupsRequest;

    public class ListWorkgroupsResponse
    {
        public List<Workgroup>? Workgroups { get; set; }
    }

    public class Workgroup
    {
        public string WorkgroupName { get; set; } = "";
        public AwsEndpoint? Endpoint { get; set; }
    }
}
