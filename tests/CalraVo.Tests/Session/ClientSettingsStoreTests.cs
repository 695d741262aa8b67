using Xunit;
using CalraVo.Client.Session;

namespace CalraVo.Tests.Session;

public sealed class ClientSettingsStoreTests
{
    [Fact]
    public void WritesAndReadsTheSettingsFile()
    {
        // A unique temp folder per run, deleted in the finally block even when an assertion fails.
        var paths = new ClientPaths(Path.Combine(Path.GetTempPath(), "calravo-settings-" + Guid.NewGuid().ToString("N")));
        var store = new ClientSettingsStore(paths);
        try
        {
            // With no settings file yet, Read returns the defaults.
            Assert.Equal(ClientSettings.DefaultTerminalFontSize, store.Read().TerminalFontSize);

            var keyboard = new TerminalKeyboardSettings(Bar: ["esc", "tab"], CustomKeys: [new CustomTerminalKey("k1", "Top", "top\r")]);
            // The size 40 is written as it is. The carriage return in the custom key must survive
            // the round trip through the file.
            Assert.True(store.Write(new ClientSettings(TerminalFontSize: 40, SessionSidebarOpen: false, TerminalKeyboard: keyboard)));

            var read = store.Read();
            Assert.True(File.Exists(paths.SettingsFile));
            // A stored size past the range loads clamped.
            Assert.Equal(ClientSettings.MaximumTerminalFontSize, read.TerminalFontSize);
            Assert.False(read.SessionSidebarOpen);
            Assert.Equal(["esc", "tab"], read.TerminalKeyboard!.Bar!);
            Assert.Equal("top\r", Assert.Single(read.TerminalKeyboard.CustomKeys!).Sequence);
        }
        finally
        {
            if (Directory.Exists(paths.DataDirectory)) Directory.Delete(paths.DataDirectory, recursive: true);
        }
    }
}
