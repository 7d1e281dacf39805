// Stands in for AWSSDK.Redshift: DescribeClusters over the AWS Query protocol, read from its XML answer.
using Amazon.Redshift.Model;
using Amazon.Runtime;
using AwsServices;

namespace Amazon.Redshift
{
    public class AmazonRedshiftConfig() : AwsServiceConfig("redshift", "2012-12-01");

    public class AmazonRedshiftClient(AWSCredentials creds, AmazonRedshiftConfig config) : AwsServiceClient(creds, config)
    {
        /// <summary>
        /// The request argument is ignored, unlike AWSSDK.Redshift, which sends its
        /// ClusterIdentifier and Marker, so only the first page comes back.
        /// </summary>
        public async Task<DescribeClustersResponse> DescribeClustersAsync(DescribeClustersRequest request, CancellationToken ct = default) =>
            new()
            {
                Clusters = [.. (await QueryAsync("DescribeClusters", ct)).Descendants("Cluster").Select(c => new Cluster
                {
                    ClusterIdentifier = (string?)c.Element("ClusterIdentifier") ?? "",
                    ClusterStatus = (string?)c.Element("ClusterStatus"),
                    DBName = (string?)c.Element("DBName"),
                    Endpoint = AwsEndpoint.From(c.Element("Endpoint")),
                })],
            };
    }
}

namespace Amazon.Redshift.Model
{
    public class DescribeClustersRequest;

    public class DescribeClustersResponse
    {
        public List<Cluster>? Clusters { get; set; }
    }

    public class Cluster
    {
        public string ClusterIdentifier { get; set; } = "";
        public string? ClusterStatus { get; set; }
        public string? DBName { get; set; }
        public AwsEndpoint? Endpoint { get; set; }
    }
}
