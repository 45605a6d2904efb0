namespace LanriRel.Helpers;

public static class AudioTagEditTransaction
{
    /// <summary>
    /// Opens the file with TagLib#, runs the edit and saves only when the edit reports a change.
    /// With safeSave a copy of the original stays beside the file until the new file is written,
    /// and is put back when saving fails. Returns whether the file was saved.
    /// </summary>
    public static bool Update(string filePath, bool safeSave, Func<TagLib.File, bool> edit)
    {
        using var file = TagLib.File.Create(filePath);
        if (!edit(file)) return false;
        string? backup = null;
        if (safeSave)
        {
            backup = filePath + "." + Guid.NewGuid().ToString("N") + ".bak";
            File.Copy(filePath, backup);
        }
        try
        {
            file.Save();
        }
        catch
        {
            if (backup is not null)
            {
                File.Copy(backup, filePath, true);
                File.Delete(backup);
            }
            throw;
        }
        if (backup is not null) File.Delete(backup);
        return true;
    }
}
