/*
 * Contract to push one sync batch to the cloud and get a result.
 */
namespace Drabeno.LocalCore.CloudSync;

public interface ICloudSyncClient
{
    Task<CloudSyncPushResult> PushAsync(CloudSyncBatch batch, CancellationToken ct);
}
