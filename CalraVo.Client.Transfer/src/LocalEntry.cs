namespace CalraVo.Client.Transfer;

/// <summary>One file or folder on this computer, as the local half of the file panel shows it.</summary>
public sealed record LocalEntry(string Name, string FullPath, bool IsDirectory, long Length, DateTimeOffset LastWriteTimeUtc);
