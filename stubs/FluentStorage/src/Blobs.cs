// Stand-in for FluentStorage's IBlobStorage and its text helpers (FluentStorage 5, not served):
// only the members 015's ExchangeService calls, over an AWSSDK.S3 client.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;

namespace FluentStorage.Blobs
{
    /// <summary>
    /// Only text reading and writing are declared. FluentStorage's IBlobStorage also lists,
    /// deletes, checks and streams blobs.
    /// </summary>
    public interface IBlobStorage : IDisposable
    {
        /// <summary>
        /// The blob's text, or null when there is no blob under that path.
        /// </summary>
        Task<string> ReadTextAsync(string fullPath, Encoding encoding = null, CancellationToken cancellationToken = default);

        Task WriteTextAsync(string fullPath, string text, Encoding encoding = null, CancellationToken cancellationToken = default);
    }

    internal sealed class AwsS3BlobStorage : IBlobStorage
    {
        private readonly IAmazonS3 _client;
        private readonly string _bucketName;

        public AwsS3BlobStorage(IAmazonS3 client, string bucketName)
        {
            _client = client;
            _bucketName = bucketName;
        }

        public async Task<string> ReadTextAsync(string fullPath, Encoding encoding = null, CancellationToken cancellationToken = default)
        {
            try
            {
                using (var response = await _client.GetObjectAsync(_bucketName, fullPath, cancellationToken).ConfigureAwait(false))
                using (var reader = new StreamReader(response.ResponseStream, encoding ?? Encoding.UTF8))
                {
                    return await reader.ReadToEndAsync().ConfigureAwait(false);
                }
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        public Task WriteTextAsync(string fullPath, string text, Encoding encoding = null, CancellationToken cancellationToken = default)
        {
            var bytes = (encoding ?? Encoding.UTF8).GetBytes(text ?? string.Empty);
            var request = new PutObjectRequest
            {
                BucketName = _bucketName,
                Key = fullPath,
                InputStream = new MemoryStream(bytes)
            };
            return _client.PutObjectAsync(request, cancellationToken);
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
