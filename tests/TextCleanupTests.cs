/*
 * Checks that the text cleanup helper strips promo junk, collapses extra separators, reduces
 * whitespace to empty and drops characters that aren't allowed in file names.
 */
using LanriRel.Helpers;
using Xunit;

namespace LanriRel.Tests;

public class TextCleanupTests
{
    [Fact]
    public void CleanGarbageText_LeavesArtistAndTitle()
    {
        Assert.Equal("Artist - Title", TextCleanupHelper.CleanGarbageText("Artist - - Title [www.promo-site.com] Free Download"));
        Assert.Equal("", TextCleanupHelper.CleanGarbageText("   "));
        Assert.True(TextCleanupHelper.HasGarbage("Track (YouTube Rip)"));
    }

    [Fact]
    public void CleanInvalidFileChars_RemovesThem()
    {
        // Trims the edges too: null and slash are removed, and the outer spaces go.
        Assert.Equal("ab", TextCleanupHelper.CleanInvalidFileChars(" a\0b/ "));
    }
}
