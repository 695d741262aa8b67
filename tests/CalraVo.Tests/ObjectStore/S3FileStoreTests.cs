using CalraVo.Client.Domain;
using CalraVo.Client.ObjectStore;
using CalraVo.Client.Ssh;
using CalraVo.Tests.Support;
using Xunit;

namespace CalraVo.Tests.ObjectStore;

/// <summary>
/// xUnit builds a new instance for each test, so every test opens and disposes its own store over
/// the one bucket that the shared Moto fixture holds.
/// </summary>
public sealed class S3FileStoreTests(MotoFixture s3) : IClassFixture<MotoFixture>, IAsyncDisposable
{
    private readonly IRemoteFileStore store = Open(s3);

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    internal static IRemoteFileStore Open(MotoFixture s3)
    {
        // Path-style addressing keeps the bucket name in the URL path, so the single Moto endpoint
        // can serve it without a host name per bucket.
        return new S3ObjectStoreFactory().Open(new ObjectStoreSecret
        {
            Label = "moto",
            Bucket = MotoFixture.Bucket,
            AccessKeyId = MotoFixture.AccessKeyId,
            SecretAccessKey = MotoFixture.SecretAccessKey,
            Endpoint = s3.Endpoint,
            UsePathStyle = true,
        });
    }

    public ValueTask DisposeAsync() => ((IAsyncDisposable)store).DisposeAsync();

    [Fact]
    public async Task Lists_reads_a_range_makes_a_folder_renames_and_keeps_a_folder_that_still_holds_objects()
    {
        // The bytes are random, so the range read from offset 600 matches only if exactly the last
        // 400 bytes come back in order.
        byte[] bytes = new byte[1000];
        Random.Shared.NextBytes(bytes);

        await store.CreateDirectoryAsync("/job", Ct);
        await using (var write = await store.OpenWriteAsync("/job/a.bin", 0, Ct))
            await write.WriteAsync(bytes, Ct);
        // The rename happens before anything is listed, so the listing below must show only b.bin.
        await store.RenameAsync("/job/a.bin", "/job/b.bin", Ct);

        var folder = Assert.Single(await store.ListAsync("/", Ct), entry => entry.Name == "job");
        Assert.Equal(SftpEntryKind.Directory, folder.Kind);
        var file = Assert.Single(await store.ListAsync(folder.FullName, Ct));
        Assert.Equal(("b.bin", 1000L), (file.Name, file.Size));

        using var range = new MemoryStream();
        await using (var read = await store.OpenReadAsync(file.FullName, 600, Ct))
            await read.CopyToAsync(range, Ct);
        Assert.Equal(bytes[600..], range.ToArray());

        // The folder still holds b.bin, so deleting it must fail and must leave both the folder
        // and its object in place.
        await Assert.ThrowsAsync<SftpPathException>(() => store.DeleteAsync(folder.FullName, Ct));
        Assert.Equal(SftpEntryKind.Directory, (await store.StatAsync(folder.FullName, Ct))?.Kind);
        Assert.Single(await store.ListAsync(folder.FullName, Ct));
    }

    [Fact]
    public async Task An_emptied_folder_is_deleted_with_its_marker()
    {
        await store.CreateDirectoryAsync("/empty", Ct);
        var folder = Assert.Single(await store.ListAsync("/", Ct), entry => entry.Name == "empty");

        await store.DeleteAsync(folder.FullName, Ct);

        Assert.Null(await store.StatAsync("/empty", Ct));
    }

    [Fact]
    public async Task A_missing_key_stats_as_nothing_and_reads_as_a_path_error()
    {
        Assert.Null(await store.StatAsync("/missing.bin", Ct));
        // The path error carries the path that was asked for.
        var error = await Assert.ThrowsAsync<SftpPathException>(() => store.OpenReadAsync("/missing.bin", 0, Ct));
        Assert.Equal("/missing.bin", error.Path);
    }
}
