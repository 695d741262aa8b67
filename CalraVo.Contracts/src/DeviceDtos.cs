/*
 * Immutable records: a device name and key bytes go in, a device id and enrollment timestamp come
 * out.
 */
namespace CalraVo.Contracts;

public sealed record RegisterDeviceRequest(string Name, byte[] PublicKey, byte[] WrappedPrivateKey);
public sealed record RegisterDeviceResponse(Guid DeviceId, DateTimeOffset EnrolledAt);
