namespace CalraVo.Client.Storage;

/// <summary>
/// Thrown when an operation would mix another account's cached state into the current store.
/// </summary>
public sealed class CacheIdentityMismatchException : InvalidOperationException
{
	/// <summary>
	/// Initializes a new instance of the <see cref="CacheIdentityMismatchException"/> class.
	/// </summary>
	public CacheIdentityMismatchException()
		: base("This cache belongs to a different account.")
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="CacheIdentityMismatchException"/> class.
	/// </summary>
	/// <param name="message">The exception message.</param>
	public CacheIdentityMismatchException(string message)
		: base(message)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="CacheIdentityMismatchException"/> class.
	/// </summary>
	/// <param name="message">The exception message.</param>
	/// <param name="innerException">The inner exception.</param>
	public CacheIdentityMismatchException(string message, Exception innerException)
		: base(message, innerException)
	{
	}
}
