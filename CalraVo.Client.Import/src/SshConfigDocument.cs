using System.Globalization;
using System.Runtime.CompilerServices;

namespace CalraVo.Client.Import;

/// <summary>
/// The hosts an import produced, the patterns it skipped and the warnings it raised.
/// </summary>
public sealed record SshConfigImport(IReadOnlyList<ImportedHost> Hosts, IReadOnlyList<string> SkippedPatterns, IReadOnlyList<string> Warnings);

/// <summary>One keyword and its operand as they appear in the file.</summary>
public sealed record SshConfigDirective(string Keyword, string Value);

/// <summary>
/// A run of directives under the patterns of a <c>Host</c> line.
/// </summary>
public sealed record SshConfigBlock(IReadOnlyList<string> Patterns, IReadOnlyList<SshConfigDirective> Directives);

/// <summary>
/// The file as written: blocks in the order they appear, included files already folded in. Nothing here has had any
/// defaulting or defensive rewriting applied — that is the resolver's business.
/// </summary>
public sealed record SshConfigDocument(IReadOnlyList<SshConfigBlock> Blocks, IReadOnlyList<string> Warnings);

/// <summary>Where a terminal's configuration lives and the small read-only view the wizard needs of it.</summary>
public sealed class SshConfigLocator
{
    private readonly string sshDirectory;

    /// <summary>
    /// With no directory given, this uses ".ssh" under the user's profile folder.
    /// </summary>
    public SshConfigLocator(string? sshDirectory = null) =>
        this.sshDirectory = sshDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");

    /// <summary>The configuration file the terminal already reads.</summary>
    public string ConfigPath => Path.Combine(this.sshDirectory, "config");

    /// <summary>Whether the file exists at all. A missing file has nothing to import, not an error to report.</summary>
    public bool Exists => File.Exists(this.ConfigPath);

    /// <summary>
    /// Reads the key an entry names, relative to this directory.
    /// </summary>
    public SshIdentityFile ReadIdentity(string path) => SshIdentityFiles.Read(path, this.sshDirectory);

    /// <summary>
    /// Reads the configuration file and everything it includes, with relative includes taken from this directory.
    /// </summary>
    public async Task<SshConfigImport> ReadAsync(CancellationToken cancellationToken)
    {
        // This throws when the file is missing. Exists is the check for that case.
        string text = await File.ReadAllTextAsync(this.ConfigPath, cancellationToken).ConfigureAwait(false);
        return SshConfigResolver.Resolve(SshConfigParser.Parse(text, this.ReadIncluded));
    }

    /// <summary>
    /// Reads one pattern of an <c>Include</c> and returns the text of what it matched, in ordinal order of the file
    /// names. A pattern that matched nothing is nothing, not an error.
    /// </summary>
    private IReadOnlyList<string> ReadIncluded(string pattern)
    {
        try
        {
            // A relative pattern is resolved against the configuration's directory, not the
            // process's working directory.
            string wanted = SshPaths.Resolve(pattern, this.sshDirectory);
            string? directory = Path.GetDirectoryName(wanted);
            string? mask = Path.GetFileName(wanted);
            // A pattern ending in a separator, such as "conf.d/", has no file name to match and
            // yields nothing.
            if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(mask) || !Directory.Exists(directory))
            {
                return Array.Empty<string>();
            }

            // Ordinal order is the same on every file system. For example, "Work" sorts before
            // "home", and "10-x" sorts before "2-y".
            return [.. Directory.EnumerateFiles(directory, mask, SearchOption.TopDirectoryOnly).Order(StringComparer.Ordinal).Select(File.ReadAllText)];
        }
        catch (IOException)
        {
            // A directory that cannot be enumerated is someone's file system, not the configuration being unreadable.
            return Array.Empty<string>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }
}

/// <summary>
/// Reads an OpenSSH client configuration into the directives it actually contains.
///
/// This is deliberately separate from the resolver, and knows nothing about <c>Host</c> entries or fields: it reports
/// that a block says <c>ProxyJump</c> with such-and-such, however much of it will turn out not to be worth exporting.
///
/// Keywords are matched without regard to case and may be separated from their operand by whitespace or '='; a line
/// beginning with '#' is a comment; a quoted operand is unquoted whole; <c>Match</c> blocks are skipped whole rather
/// than approximated; and <c>Include</c> is followed through the supplied reader, guarded against cycles and against
/// nesting beyond a fixed depth. Only directives under a <c>Host</c> line are kept.
/// </summary>
public static class SshConfigParser
{
    private const int MaximumIncludeDepth = 16;

    /// <summary>
    /// Parses configuration text. <paramref name="includeReader" /> resolves one <c>Include</c> pattern to the text of
    /// every file it matched, in order, and is how the directive reads files without this parser knowing anything about
    /// paths or the file system. Without it an <c>Include</c> is reported rather than followed.
    /// </summary>
    public static SshConfigDocument Parse(string text, Func<string, IReadOnlyList<string>>? includeReader = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        List<SshConfigBlock> blocks = [];
        List<string> warnings = [];
        // Patterns that differ only in case count as the same pattern for cycle detection.
        ParseInto(text, includeReader, blocks, warnings, new HashSet<string>(StringComparer.OrdinalIgnoreCase), 0);
        return new SshConfigDocument(blocks, warnings);
    }

    private static void ParseInto(string text, Func<string, IReadOnlyList<string>>? includeReader, List<SshConfigBlock> blocks, List<string> warnings, HashSet<string> visited, int depth)
    {
        // Directives collected while no Host line applies, at the start of a file or after an Match or Include, have no
        // patterns and are dropped when flushed.
        List<string>? patterns = null;
        List<SshConfigDirective> directives = [];
        bool inMatch = false;
        int matchBlocks = 0;
        // Splitting on '\n' leaves any '\r' on each line, and Tokenise removes it.
        foreach (string line in text.Split('\n'))
        {
            (string? keyword, string value) = Tokenise(line);
            if (keyword is null)
            {
                // Blank, or an entire comment line.
                continue;
            }

            if (Is(keyword, "Host"))
            {
                Flush(blocks, patterns, directives);
                patterns = SplitPatterns(value);
                directives = [];
                inMatch = false;
                continue;
            }

            if (Is(keyword, "Match"))
            {
                Flush(blocks, patterns, directives);
                patterns = null;
                directives = [];
                inMatch = true;
                matchBlocks++;
                continue;
            }

            // Everything under a Match is dropped until the next Host or Match line, Include lines
            // among them, so an include inside a Match is never followed.
            if (inMatch)
            {
                continue;
            }

            if (Is(keyword, "Include"))
            {
                // Flushing before following the include keeps blocks in file order: the block
                // above the Include comes before anything the included files produce.
                Flush(blocks, patterns, directives);
                patterns = null;
                directives = [];
                Include(value, includeReader, blocks, warnings, visited, depth);
            }
            else
            {
                directives.Add(new SshConfigDirective(keyword, value));
            }
        }

        Flush(blocks, patterns, directives);
        // The count covers this text only. Each included file adds its own warning for its own
        // Match blocks.
        WarnAboutMatchBlocks(matchBlocks, warnings);
    }

    private static void WarnAboutMatchBlocks(int matchBlocks, List<string> warnings)
    {
        if (matchBlocks == 0)
        {
            return;
        }

        warnings.Add(
            string.Create(
                CultureInfo.CurrentCulture,
                $"{matchBlocks} Match block(s) were ignored. Whether one applies depends on what is being connected to, or on a command's output, so it cannot be decided from the file alone."));
    }

    private static bool Is(string keyword, string name) => string.Equals(keyword, name, StringComparison.OrdinalIgnoreCase);

    private static void Include(string pattern, Func<string, IReadOnlyList<string>>? includeReader, List<SshConfigBlock> blocks, List<string> warnings, HashSet<string> visited, int depth)
    {
        if (includeReader is null)
        {
            warnings.Add($"Include {pattern} was skipped: nothing was supplied to read included files.");
            return;
        }

        // The top file parses at depth 0 and each included file at one more. An Include met at
        // depth 16 is refused, so files nest at most sixteen levels below the top.
        if (depth >= MaximumIncludeDepth)
        {
            // A cycle stops at the visited set long before this, but a tree that restates one include down its branches
            // still runs to the bound. Sixteen is well clear of what any real layout nests.
            warnings.Add($"Include {pattern} was skipped: includes are nested more than {MaximumIncludeDepth} deep.");
            return;
        }

        // A pattern that is already being read further up is not read again.
        if (!visited.Add(pattern))
        {
            warnings.Add($"Include {pattern} was skipped: it is already being read further up.");
            return;
        }

        try
        {
            foreach (string included in includeReader(pattern))
            {
                ParseInto(included, includeReader, blocks, warnings, visited, depth + 1);
            }
        }
        finally
        {
            // The set holds only the chain of patterns being read right now, so the same pattern
            // included from two sibling places is read both times. Only a pattern that comes back
            // inside itself is stopped. Removing it in finally keeps a throwing reader from
            // leaving it marked.
            visited.Remove(pattern);
        }
    }

    private static void Flush(List<SshConfigBlock> blocks, List<string>? patterns, List<SshConfigDirective> directives)
    {
        // A Host line with no operand gives an empty pattern list, so its directives are dropped
        // along with it.
        if (patterns is { Count: > 0 })
        {
            // The block keeps this very list, so every caller starts a new list after flushing
            // rather than clearing this one.
            blocks.Add(new SshConfigBlock(patterns, directives));
        }
    }

    /// <summary>
    /// Separates a line into its keyword and its operand; a quoted operand is unquoted whole, its spaces interior,
    /// except a <c>Host</c> operand, whose quotes <see cref="SplitPatterns"/> reads.
    /// A blank line or a comment line returns a <see langword="null" /> keyword; a keyword with no operand returns an
    /// empty value.
    /// </summary>
    private static (string? Keyword, string Value) Tokenise(string line)
    {
        // A Byte Order Mark or the carriage return a Windows-edited file leaves behind is not whitespace to .NET, so
        // both are named here rather than assumed away.
        string text = line.Trim('\uFEFF', '\r').Trim();
        // A '#' counts as a comment only at the start of the trimmed line. In "Port 22 # x" the
        // operand stays "22 # x".
        if (text.Length == 0 || text[0] == '#')
        {
            return (null, string.Empty);
        }

        // The first space, tab or '=' ends the keyword. Both "Port=22" and "Port = 22" give
        // keyword "Port" and value "22".
        int separator = text.AsSpan().IndexOfAny(" \t=");
        if (separator < 0)
        {
            return (text, string.Empty);
        }

        string keyword = text.Substring(0, separator);
        string rest = text.Substring(separator).TrimStart(' ', '\t');
        if (rest.StartsWith('='))
        {
            // Only one '=' is taken off, so "Key==x" gives the value "=x".
            rest = rest.Substring(1).TrimStart(' ', '\t');
        }

        // A Host operand keeps its quotes, so SplitPatterns can keep a quoted pattern whole.
        return (keyword, Is(keyword, "Host") ? rest.Trim() : Unquote(rest));
    }

    /// <summary>
    /// Removes one pair of enclosing double quotes, so a quoted operand keeps its interior whitespace and stays one
    /// piece.
    /// </summary>
    private static string Unquote(string value)
    {
        string trimmed = value.Trim();
        // At least two characters are needed so that a lone '"' is not read as both the opening
        // and the closing quote.
        return trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"'
            ? trimmed.Substring(1, trimmed.Length - 2)
            : trimmed;
    }

    /// <summary>
    /// Splits an operand into the patterns on its line: whitespace separates them, except inside double quotes, where a
    /// token containing whitespace is taken as a whole. Quotes are stripped from the pattern that was quoted.
    /// </summary>
    private static List<string> SplitPatterns(string value)
    {
        List<string> patterns = [];
        ReadOnlySpan<char> span = value.AsSpan();
        int index = 0;
        while (index < span.Length)
        {
            while (index < span.Length && char.IsWhiteSpace(span[index]))
            {
                index++;
            }

            if (index >= span.Length)
            {
                break;
            }

            if (span[index] == '"')
            {
                index++;
                // With no closing quote the pattern runs to the end of the line. Setting the index
                // past the end then ends the loop, so a trailing `"a b` becomes "a b".
                int close = index;
                while (close < span.Length && span[close] != '"')
                {
                    close++;
                }

                patterns.Add(span.Slice(index, close - index).ToString());
                index = close + 1;
            }
            else
            {
                int end = index;
                while (end < span.Length && !char.IsWhiteSpace(span[end]))
                {
                    end++;
                }

                patterns.Add(span.Slice(index, end - index).ToString());
                index = end;
            }
        }

        return patterns;
    }
}
