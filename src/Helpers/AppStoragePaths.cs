namespace LanriRel.Helpers;

/// <summary>
/// The Web edition keeps its data in LocalRoot/LanriRel and this edition in LocalRoot/LanriRelStore,
/// the folders StoreDataMigration moves between.
/// </summary>
internal static class AppStoragePaths
{
    internal static string LocalRoot { get; } = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    internal static string WebDataRoot => Path.Combine(LocalRoot, "LanriRel");
    internal static string DataRoot => Path.Combine(LocalRoot, "LanriRelStore");

    /// <summary>Throws IOException when the path or one of its parents is a link.</summary>
    internal static void EnsureNoRedirectingLinks(string path) => StoreDataMigration.EnsurePlainPath(path);
}
