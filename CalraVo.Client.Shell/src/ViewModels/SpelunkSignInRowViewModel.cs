using CalraVo.Client.Storage;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>One saved Spelunk sign-in in the settings list, with how many hosts currently use it.</summary>
internal sealed class SpelunkSignInRowViewModel(SpelunkSignInRecord record, int hosts)
{
    internal SpelunkSignInRecord Record { get; } = record;

    internal string ApiBase => Record.ApiBase;

    /// <summary>
    /// When display name and email are identical the email is shown once rather than repeated.
    /// </summary>
    internal string Who =>
        string.Equals(Record.DisplayName, Record.Email, StringComparison.Ordinal)
            ? Record.Email
            : $"{Record.DisplayName} · {Record.Email}";

    /// <summary>
    /// Fixed at construction: the count does not follow later changes to which hosts use this
    /// sign-in.
    /// </summary>
    internal string UsedBy { get; } = hosts switch
    {
        0 => "No host uses it yet",
        1 => "1 host uses it",
        _ => $"{hosts} hosts use it",
    };
}
