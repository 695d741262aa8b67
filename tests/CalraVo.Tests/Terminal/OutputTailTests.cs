/*
 * Checks that OutputTail keeps only its newest Capacity bytes and tracks the alternate-screen
 * switch, even when the escape sequence is split across appends.
 */
using CalraVo.Client.Terminal;
using Xunit;

namespace CalraVo.Tests.Terminal;

public sealed class OutputTailTests
{
    [Fact]
    public void Keeps_the_newest_bytes_and_follows_a_screen_switch_split_across_appends()
    {
        var tail = new OutputTail();
        // This filler overflows the tail, so the snapshot length must equal Capacity.
        tail.Append(new byte[1100]);
        tail.Append("vim\x1b[?10"u8);
        Assert.False(tail.Snapshot().AlternateScreen);
        tail.Append("49h"u8);
        Assert.True(tail.Snapshot().AlternateScreen);

        tail.Append("\x1b[?1049l$ "u8);
        var recent = tail.Snapshot();
        Assert.False(recent.AlternateScreen);
        Assert.Equal(OutputTail.Capacity, recent.Tail.Length);
        Assert.Equal("\x1b[?1049l$ "u8.ToArray(), recent.Tail[^10..]);
    }
}
