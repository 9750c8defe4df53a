// Stand-in for FluentStorage's StorageFactory and FluentStorage.AWS's AwsS3 factory method (not served):
// only what 015's ExchangeService calls; the S3 work is handed on to AWSSDK.S3.
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using FluentStorage.Blobs;

namespace FluentStorage
{
    public interface IBlobStorageFactory
    {
    }

    public static class StorageFactory
    {
        public static IBlobStorageFactory Blobs { get; } = new BlobStorageFactory();

        private sealed class BlobStorageFactory : IBlobStorageFactory
        {
        }
    }

    public static class AwsS3FactoryExtensions
    {
        /// <summary>
        /// An S3 bucket as blob storage; serviceUrl points at an S3-compatible server instead of AWS.
        /// </summary>
        public static IBlobStorage AwsS3(this IBlobStorageFactory factory, string accessKeyId, string secretAccessKey, string sessionToken,
            string bucketName, string region, string serviceUrl = null)
        {
            var config = new AmazonS3Config();
            if (!string.IsNullOrEmpty(serviceUrl))
            {
                config.ServiceURL = serviceUrl;
                config.ForcePathStyle = true;
                if (!string.IsNullOrEmpty(region))
                    config.AuthenticationRegion = region;
            }
            else if (!string.IsNullOrEmpty(region))
            {
                config.RegionEndpoint = RegionEndpoint.GetBySystemName(region);
            }

            AWSCredentials credentials = string.IsNullOrEmpty(sessionToken)
                ? new BasicAWSCredentials(accessKeyId, secretAccessKey)
                : new SessionAWSCredentials(accessKeyId, secretAccessKey, sessionToken);
            return new AwsS3BlobStorage(new AmazonS3Client(credentials, config), bucketName);
        }
    }
}
