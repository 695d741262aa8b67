namespace CalraVo.Client.App.Platform;

/// <summary>Why the PIN prompt is shown: to choose a new PIN when the device key is stored, or to enter it to load it.</summary>
public enum DevicePinPurpose
{
    Choosing,
    Entering,
}
