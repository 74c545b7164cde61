using Amazon.Runtime;
using SeldeRo.API.Objects;

namespace SeldeRo.Uploader.Uploader.Cloud
{
    /// <summary>
    /// The storage credentials the service hands out, and the keys an account's files get.
    /// </summary>
    public class AmazonCredentials
    {
        private readonly StorageCredentials credentials;

        public AmazonCredentials(StorageCredentials credentials)
        {
            this.credentials = credentials;
        }

        public AWSCredentials GetSessionCredentials()
        {
            if (string.IsNullOrEmpty(credentials.session_token))
                return new BasicAWSCredentials(credentials.access_key, credentials.secret_key);
            return new SessionAWSCredentials(credentials.access_key, credentials.secret_key, credentials.session_token);
        }

        public string GetEndpoint() => credentials.endpoint;

        public string GetBucketName() => credentials.bucket;

        public string GenerateAllocationKey(string name) => credentials.prefix + "/allocations/" + name;

        public string GenerateUploadKey(string name) => credentials.prefix + "/uploads/" + name;
    }
}
