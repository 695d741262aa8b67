using System.Globalization;
using System.Text.RegularExpressions;
using CalraVo.Client.Domain;

namespace CalraVo.Client.Import;

/// <summary>
/// Turns a parsed <c>ssh_config</c> into the hosts it names. Each <c>Host</c> pattern without a wildcard or negation is
/// one host; wildcard and negated patterns are not hosts and are reported as skipped, but their blocks still supply
/// values to the hosts they match. As in ssh(1), the first value found for a keyword wins, walking the blocks in file
/// order; every <c>IdentityFile</c> is kept.
/// </summary>
public static class SshConfigResolver
{
    /// <summary>Directives the host record carries in its own fields, or that <see cref="ImportedHost.ToSecret"/> adds itself.</summary>
    private static readonly HashSet<string> OwnFields = new(["HostName", "User", "Port", "IdentityFile", "ProxyJump"], StringComparer.OrdinalIgnoreCase);

    public static SshConfigImport Resolve(SshConfigDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        List<string> aliases = [];
        List<string> skipped = [];
        foreach (string pattern in document.Blocks.SelectMany(block => block.Patterns))
        {
            List<string> list = pattern.AsSpan().IndexOfAny("*?!") >= 0 ? skipped : aliases;
            if (!list.Contains(pattern, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(pattern);
            }
        }

        List<ImportedHost> hosts = [.. aliases.Select(alias => ResolveHost(alias, document.Blocks))];
        return new SshConfigImport(hosts, skipped, document.Warnings);
    }

    private static ImportedHost ResolveHost(string alias, IReadOnlyList<SshConfigBlock> blocks)
    {
        Dictionary<string, string> first = new(StringComparer.OrdinalIgnoreCase);
        List<HostOption> options = [];
        List<string> identityFiles = [];
        List<string> warnings = [];

        foreach (SshConfigDirective directive in blocks.Where(block => Matches(block.Patterns, alias)).SelectMany(block => block.Directives))
        {
            if (string.Equals(directive.Keyword, "IdentityFile", StringComparison.OrdinalIgnoreCase))
            {
                identityFiles.Add(directive.Value);
            }
            else if (first.TryAdd(directive.Keyword, directive.Value) && !OwnFields.Contains(directive.Keyword))
            {
                options.Add(new HostOption(directive.Keyword, directive.Value));
            }
        }

        string hostname = first.TryGetValue("HostName", out string? named) && named.Length > 0
            ? named.Replace("%h", alias, StringComparison.Ordinal).Replace("%%", "%", StringComparison.Ordinal)
            : alias;

        int port = HostSecret.DefaultPort;
        if (first.TryGetValue("Port", out string? portText)
            && !(int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out port) && port is >= 1 and <= 65535))
        {
            warnings.Add($"Port '{portText}' is not a port number, so 22 is used.");
            port = HostSecret.DefaultPort;
        }

        first.TryGetValue("User", out string? user);
        first.TryGetValue("ProxyJump", out string? proxyJump);

        foreach ((string keyword, string value) in first.Select(entry => (entry.Key, entry.Value))
            .Where(entry => !string.Equals(entry.Key, "HostName", StringComparison.OrdinalIgnoreCase))
            .Concat(identityFiles.Select(file => ("IdentityFile", file))))
        {
            if (value.Contains('%') || value.Contains("${", StringComparison.Ordinal))
            {
                warnings.Add($"{keyword} {value} holds a token that is only expanded by ssh when it connects; it is kept as written.");
            }
        }

        if (hostname.Contains('%') || hostname.Contains("${", StringComparison.Ordinal))
        {
            warnings.Add($"HostName {hostname} holds a token that is only expanded by ssh when it connects; it is kept as written.");
        }

        return new ImportedHost(alias, hostname, string.IsNullOrEmpty(user) ? null : user, port, identityFiles,
            string.IsNullOrEmpty(proxyJump) ? null : proxyJump, HostOptions.Create(options), warnings);
    }

    /// <summary>ssh_config's rule for a <c>Host</c> line: some pattern matches and no negated one does.</summary>
    private static bool Matches(IReadOnlyList<string> patterns, string alias)
    {
        bool matched = false;
        foreach (string pattern in patterns)
        {
            if (pattern.StartsWith('!'))
            {
                if (Glob(pattern[1..], alias))
                {
                    return false;
                }
            }
            else if (Glob(pattern, alias))
            {
                matched = true;
            }
        }

        return matched;
    }

    private static bool Glob(string pattern, string text) =>
        Regex.IsMatch(text, "^" + Regex.Escape(pattern).Replace(@"\*", ".*", StringComparison.Ordinal).Replace(@"\?", ".", StringComparison.Ordinal) + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
}
