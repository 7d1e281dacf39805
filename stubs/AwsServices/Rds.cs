// Stands in for AWSSDK.RDS: DescribeDBInstances over the AWS Query protocol, read from its XML answer.
using Amazon.RDS.Model;
using Amazon.Runtime;
using AwsServices;

namespace Amazon.RDS
{
    public class AmazonRDSConfig() : AwsServiceConfig("rds", "2014-10-31");

    public class AmazonRDSClient(AWSCredentials creds, AmazonRDSConfig config) : AwsServiceClient(creds, config)
    {
        /// <summary>
        /// The request argument is ignored, unlike AWSSDK.RDS, which sends its filters and Marker,
        /// so one unfiltered call returns only the first page.
        /// </summary>
        public async Task<DescribeDBInstancesResponse> DescribeDBInstancesAsync(DescribeDBInstancesRequest request,
            CancellationToken ct = default) =>
            new()
            {
                DBInstances = [.. (await QueryAsync("DescribeDBInstances", ct)).Descendants("DBInstance").Select(d => new DBInstance
                {
                    DBInstanceIdentifier = (string?)d.Element("DBInstanceIdentifier") ?? "",
                    DBInstanceStatus = (string?)d.Element("DBInstanceStatus"),
                    DBName = (string?)d.Element("DBName"),
                    Engine = (string?)d.Element("Engine"),
                    Endpoint = AwsEndpoint.From(d.Element("Endpoint")),
                })],
            };
    }
}

namespace Amazon.RDS.Model
{
    public class DescribeDBInstancesRequest;

    public class DescribeDBInstancesResponse
    {
        public List<DBInstance>? DBInstances { get; set; }
    }

    public class DBInstance
    {
        public string DBInstanceIdentifier { get; set; } = "";
        public string? DBInstanceStatus { get; set; }
        public string? DBName { get; set; }
        public string? Engine { get; set; }
        public AwsEndpoint? Endpoint { get; set; }
    }
}
