using Calrizo.Wallet.Direct;
using Xunit;

namespace Calrizo.Wallet.Tests;

// The link a person pastes on the Sites page is cleaned of copy residue, and only one link passes.
public class HandedLinkTests
{
    [Fact]
    public void QuotesLineBreaksAndZeroWidthAreStripped()
    {
        Assert.True(HandedLink.TryNormalize("\"talnebex://connect?o=a\n  \u200Bb\"", out var link, out _));
        Assert.Equal("talnebex://connect?o=ab", link);
    }

    [Theory]
    [InlineData("")]
    [InlineData("see talnebex://x")]
    [InlineData("talnebex://a talnebex://b")]
    [InlineData("talnebex://atalnebex://b")]
    [InlineData("https://example.org")]
    public void WhatIsNotOneLinkIsRefusedWithAReason(string pasted)
    {
        Assert.False(HandedLink.TryNormalize(pasted, out var link, out var why));
        Assert.Equal("", link);
        Assert.NotEqual("", why);
    }
}
