using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using CalraVo.Client.Domain;
using CalraVo.Client.Ssh;

namespace CalraVo.Client.ObjectStore;

public interface IObjectStoreFactory
{
    IRemoteFileStore Open(ObjectStoreSecret store);
}

/// <summary>
/// Builds the S3 client this store would talk through, and wraps it. The endpoint is set only
/// when one was given; otherwise the SDK builds the address from the region itself.
/// </summary>
public sealed class S3ObjectStoreFactory : IObjectStoreFactory
{
    public IRemoteFileStore Open(ObjectStoreSecret store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Bad settings fail here with the validator's message instead of as an SDK error on the
        // first request.
        if (!store.TryValidate(out var error))
            throw new ArgumentException(error, nameof(store));

        // Path style puts the bucket in the URL path rather than in the host name, which many
        // S3-compatible servers need.
        var config = new AmazonS3Config { ForcePathStyle = store.UsePathStyle };
        if (store.Endpoint is { } endpoint)
        {
            config.ServiceURL = endpoint;

            // A custom endpoint is often a loopback address, and the SDK resolves the region
            // for those from the environment rather than from what was configured, which
            // signs every request against the wrong region.
            if (store.Region is { } configuredRegion)
                config.AuthenticationRegion = configuredRegion;
        }
        else
        {
            // Without an endpoint the region has to name a known AWS region, since the SDK builds
            // the address from it.
            config.RegionEndpoint = RegionEndpoint.GetBySystemName(store.Region);
        }

        var client = new AmazonS3Client(new BasicAWSCredentials(store.AccessKeyId, store.SecretAccessKey), config);
        // The store takes over the client and disposes it when the store is disposed.
        return new S3FileStore(client, store.Bucket);
    }
}
