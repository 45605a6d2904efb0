/*
 * Tests the help and compliance content: localized help pages, the list of third-party notices,
 * saving the relink archive only when the manifest matches, language-aware external links, and the
 * real build output. The compliance tests build a throwaway package with Package. They then
 * rewrite the manifest with Manifest between calls, so each step sees the manifest written just
 * before it. Sha256 supplies the hex digest those manifests carry.
 */
using System.Security.Cryptography;
using LanriRel.Services.Implementations;
using Xunit;

namespace LanriRel.Tests;

public class HelpTests
{
    [Fact]
    public void HelpContent_LoadsEachLanguageAndFallsBackToSpanish()
    {
        // The fourth code is unsupported, so its page must come from the Spanish fallback. The
        // order matters because the later asserts pick pages by position.
        var pages = new[] { "en", "pt", "es", "xx" }.Select(StoreHelpContent.Load).ToArray();

        Assert.All(pages, page =>
        {
            Assert.All(new[] { page.Title, page.Intro, page.PrivacyLabel, page.CloseLabel, page.UnavailableLabel }, text => Assert.False(string.IsNullOrWhiteSpace(text)));
            Assert.NotEmpty(page.Sections);
        });
        // Only the three supported languages must have distinct titles; the unsupported one is
        // compared with Spanish on its own below.
        Assert.Equal(3, pages.Take(3).Select(p => p.Title).Distinct().Count());
        Assert.Equal(("Privacy", "Privacidade", "Privacidad"), (pages[0].PrivacyLabel, pages[1].PrivacyLabel, pages[2].PrivacyLabel));
        Assert.Equal(pages[2].Title, pages[3].Title);
    }

    /// <summary>
    /// Builds a package with one top-level notice, a licence folder holding .txt, .md and .bin
    /// files, and a Compliance folder with an inventory and an archive. The .bin file and the
    /// archive are what the notice list must leave out. The caller disposes the returned folder.
    /// </summary>
    private static TempFolder Package()
    {
        var root = new TempFolder();
        File.WriteAllText(root.File("THIRD_PARTY_NOTICES.txt"), "notices");
        Directory.CreateDirectory(root.File("THIRD_PARTY_LICENSES"));
        File.WriteAllText(root.File("THIRD_PARTY_LICENSES/b.txt"), "b");
        File.WriteAllText(root.File("THIRD_PARTY_LICENSES/A.md"), "a");
        File.WriteAllText(root.File("THIRD_PARTY_LICENSES/c.bin"), "c");
        Directory.CreateDirectory(root.File("Compliance"));
        File.WriteAllText(root.File("Compliance/component-inventory.json"), "{}");
        File.WriteAllText(root.File("Compliance/RelinkMaterials.zip"), "archive");
        return root;
    }

    /// <summary>
    /// The doubled dollar sign makes doubled braces the interpolation holes, so single braces stay
    /// literal JSON. Each call overwrites the previous manifest.
    /// </summary>
    private static void Manifest(TempFolder root, int schema, string hash) =>
        File.WriteAllText(root.File("Compliance/relink-manifest.json"), $$"""{"schemaVersion":{{schema}},"archiveSHA256":"{{hash}}"}""");

    /// <summary>
    /// Convert.ToHexString gives uppercase hex of the file's SHA-256 digest.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    [Fact]
    public void Compliance_ListsAndReadsOnlyKnownNotices()
    {
        using var root = Package();
        var content = new StoreComplianceContent(root.Path);

        var notices = content.Notices();

        // The expected order puts the top-level notice first, then the licence files with A.md
        // before b.txt, then the inventory. Both c.bin and the archive are absent.
        Assert.Equal(["THIRD_PARTY_NOTICES.txt", "A.md", "b.txt", "component-inventory.json"], notices.Select(n => n.Label));
        Assert.Equal("a", content.Read(notices[1]));
        // Reading is limited to listed notices: a hand-built entry for the unlisted .bin file must
        // throw even though that file exists.
        Assert.Throws<IOException>(() => content.Read(new StoreNoticeFile("c.bin", "THIRD_PARTY_LICENSES/c.bin")));
    }

    [Fact]
    public async Task Compliance_SavesOnlyAMatchingArchiveToASafePlace()
    {
        using var root = Package();
        using var target = new TempFolder();
        var content = new StoreComplianceContent(root.Path);
        Manifest(root, 2, Sha256(root.File("Compliance/RelinkMaterials.zip")));
        // Schema version 2 is refused even though the hash is correct.
        Assert.Throws<IOException>(() => content.ArchiveHash());

        Manifest(root, 1, Sha256(root.File("Compliance/RelinkMaterials.zip")));
        await content.SaveMaterialsAsync(target.File("materials.zip"));
        Assert.Equal("archive", File.ReadAllText(target.File("materials.zip")));
        // The second argument names a protected folder, and a destination inside it must be
        // refused.
        await Assert.ThrowsAsync<IOException>(() => content.SaveMaterialsAsync(target.File("inside/x.zip"), target.File("inside")));

        // A hash of the right length that does not match the archive must block the save.
        Manifest(root, 1, new string('A', 64));
        await Assert.ThrowsAsync<IOException>(() => content.SaveMaterialsAsync(target.File("other.zip")));
        // Neither refused save may leave a file behind; only the first good copy exists.
        Assert.Equal(["materials.zip"], Directory.GetFiles(target.Path).Select(Path.GetFileName));
    }

    [Fact]
    public void ExternalLinks_CarryTheLanguageSuffix()
    {
        // The purchase link carries the language code lowercased, while Terms with an unsupported
        // language gets no suffix.
        Assert.Equal("https://djhelper.example/licencia-store.php?lang=pt", StoreExternalLinks.Build(StorePublicPage.Purchase, "PT").AbsoluteUri);
        Assert.Equal("https://djhelper.example/privacidad-en.html", StoreExternalLinks.Build(StorePublicPage.Privacy, "en").AbsoluteUri);
        Assert.Equal("https://djhelper.example/terminos.html", StoreExternalLinks.Build(StorePublicPage.Terms, "fr").AbsoluteUri);
    }

    [Fact]
    public void BuildOutput_HoldsNoticesAndAMatchingRelinkManifest()
    {
        // Swaps the tests segment of the binary path for src, so the asserts check what the
        // program's own build copied.
        var programOutput = AppContext.BaseDirectory.Replace(
            $"{Path.DirectorySeparatorChar}tests{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}",
            $"{Path.DirectorySeparatorChar}src{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}");
        var content = new StoreComplianceContent(programOutput);

        Assert.Equal("THIRD_PARTY_NOTICES.txt", content.Notices()[0].Label);
        Assert.Contains("TagLibSharp", content.Read(content.Notices()[0]));
        Assert.Contains("LESSER GENERAL PUBLIC LICENSE", content.Read(content.Notices().Single(n => n.Label == "LGPL-2.1.txt")));
        Assert.True(File.Exists(Path.Combine(programOutput, "ThirdPartySources", "TagLibSharp-2.3.0-library-source.zip")));
        // The shipped manifest may store the hash in either case, so the comparison ignores case.
        Assert.Equal(Sha256(content.ArchivePath), content.ArchiveHash(), ignoreCase: true);
    }
}
