namespace CalraVo.Client.Session;

/// <summary>The server behind a stored sign-in is unusable, or the sign-in itself failed.</summary>
public sealed class SpelunkSignInException : Exception
{
    /// <summary>Creates an empty instance.</summary>
    public SpelunkSignInException()
    {
    }

    /// <summary>Creates an instance with the given message.</summary>
    public SpelunkSignInException(string message)
        : base(message)
    {
    }

    /// <summary>Creates an instance wrapping an inner exception.</summary>
    public SpelunkSignInException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
