using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Auth;
using Amazon.S3.Model;

namespace CalraVo.Tests.ObjectStore;

/// <summary>
/// Two things s3rver 3.7.1 cannot read from AWSSDK.S3 4.x, fixed in the SDK's pipeline for the test run only:
/// it stores an aws-chunked body with its chunk framing (so uploads are sent unchunked), and it does not decode
/// "%2F" in x-amz-copy-source (so the slashes are sent plain, which S3 reads the same). Both are applied
/// before signing, so the signature still matches.
/// </summary>
internal sealed class S3rverQuirks : IRuntimePipelineCustomizer
{
    static S3rverQuirks() => RuntimePipelineCustomizerRegistry.Instance.Register(new S3rverQuirks());

    /// <summary>Registers once; call before a client is built.</summary>
    internal static void Ensure()
    {
    }

    public string UniqueName => "calravo-tests-s3rver";

    public void Customize(Type type, RuntimePipeline pipeline)
    {
        pipeline.AddHandlerBefore<Marshaller>(new Handler());
        pipeline.AddHandlerBefore<Signer>(new Handler());
    }

    private sealed class Handler : PipelineHandler
    {
        public override Task<T> InvokeAsync<T>(IExecutionContext context)
        {
            switch (context.RequestContext.OriginalRequest)
            {
                case PutObjectRequest put: put.UseChunkEncoding = false; break;
                case UploadPartRequest part: part.UseChunkEncoding = false; break;
            }

            var headers = context.RequestContext.Request?.Headers;
            if (headers is not null && headers.TryGetValue("x-amz-copy-source", out var source))
                headers["x-amz-copy-source"] = source.Replace("%2F", "/");
            return base.InvokeAsync<T>(context);
        }
    }
}
