namespace CalraVo.Client.Shell.ViewModels;

/// <summary>Which card the window shows while no vault is open, or that one is.</summary>
internal enum ShellState
{
    /// <summary>The cache is being opened and the profile read.</summary>
    Starting,

    /// <summary>No profile on this machine: a server address, then the browser sign-in.</summary>
    Setup,

    /// <summary>Signed in to an account with no vault key yet: a passphrase, twice.</summary>
    FirstVault,

    /// <summary>The vault was created: the recovery code is shown once.</summary>
    RecoveryCode,

    /// <summary>A profile is on this machine and the keychain is closed: the unlock card.</summary>
    NoKeychain,

    /// <summary>The keychain is open.</summary>
    Unlocked,
}

/// <summary>A screen of the workspace. One name per screen.</summary>
internal enum ShellScreen
{
    Hosts,
    Keychain,
    KnownHosts,
    Snippets,
    Logs,
    Sftp,
    Transfers,
    ImportSshConfig,
    ImportHetznerCloud,
}

/// <summary>What fills the workspace: a screen, or the terminal tabs.</summary>
internal enum ShellSurface
{
    Screen,
    Terminal,
}

/// <summary>A page of the settings.</summary>
internal enum SettingsPage
{
    General,
    Vaults,
    Account,
    Security,
    Preferences,
    Groups,
    Tags,
}

/// <summary>Where the file browser reaches: a host over SFTP, or an S3 bucket.</summary>
internal enum RemoteKind
{
    Sftp,
    S3,
}
