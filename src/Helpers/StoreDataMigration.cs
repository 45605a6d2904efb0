/*
 * Copies an allowlisted set of settings, license and import files from a sibling source folder
 * into a new destination folder without changing the source, using a journal so each step can
 * resume. Run writes a copying journal into a staging folder, copies each file through a backup,
 * and compares hashes and anchor values before and after. It then marks the journal ready, renames
 * staging to the destination, and writes anchor values through caller-supplied delegates before
 * marking it completed. On a later run, the folders and journal phase found decide whether to
 * stop, resume, or set aside an interrupted staging folder. Any path that is, or sits under, a
 * reparse point is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanriRel.Helpers;

// O origem Web permanece intacto. O destino só é publicado após primeiro snapshot completo e a associação
// Web existente continua válida. Isso evita perda de licença/banco/configurações e execução do Web como live-app único.
internal sealed class StoreDataMigration
{
    /// <summary>
    /// Every journal is stamped with this value, and ReadJournal rejects any folder whose journal
    /// carries a different owner.
    /// </summary>
    internal const string Owner="DJHelper-StoreMigration-v1";
    internal const string JournalName="migration.json";
    /// <summary>
    /// Anchor values are read and written only through the constructor delegates, and any other key
    /// found in a journal is rejected.
    /// </summary>
    internal static readonly string[] AnchorNames=["AppSecurityToken","LastTrustedUtc"];
    /// <summary>
    /// Only these file names, compared case-sensitively, are migrated, each with its own byte cap.
    /// Both inventories enumerate this same dictionary, so SameInventory can pair their entries by
    /// position.
    /// </summary>
    private static readonly Dictionary<string,long> AllowedFiles=new(StringComparer.Ordinal)
    {
        ["app_settings.json"]=8L*1024*1024,
        ["license_state.dat"]=1L*1024*1024,
        ["dj-imports.json"]=64L*1024*1024
    };
    /// <summary>
    /// All four paths are siblings under the full local root. Staging is the destination name plus
    /// .migration, so the final rename stays within one parent folder.
    /// </summary>
    private readonly string _parent,_source,_destination,_stage;
    private readonly Func<string,string?> _readSourceAnchor,_readDestinationAnchor;
    private readonly Action<string,string?> _writeDestinationAnchor;
    /// <summary>
    /// This optional hook is called with a step label after each durable step, such as
    /// copied-app_settings.json; when it is null, no calls are made.
    /// </summary>
    private readonly Action<string>? _checkpoint;

    internal StoreDataMigration(
        string localRoot,
        Func<string,string?> readSourceAnchor,
        Func<string,string?> readDestinationAnchor,
        Action<string,string?> writeDestinationAnchor,
        Action<string>? checkpoint=null)
    {
        _parent=Path.GetFullPath(localRoot);
        _source=Path.Combine(_parent,"LanriRel");
        _destination=Path.Combine(_parent,"LanriRelStore");
        _stage=_destination+".migration";
        _readSourceAnchor=readSourceAnchor;
        _readDestinationAnchor=readDestinationAnchor;
        _writeDestinationAnchor=writeDestinationAnchor;
        _checkpoint=checkpoint;
    }

    internal string Run(Func<bool> otherAppRunning)
    {
        EnsurePlainPath(_parent);
        EnsurePlainPath(_destination);
        // An existing destination is changed only if it holds this owner's journal. Without a
        // journal it is left as found, and only a ready journal resumes the anchor step.
        if(Directory.Exists(_destination))
        {
            var journalPath=Path.Combine(_destination,JournalName);
            if(!File.Exists(journalPath))return "existing-destination-preserved";
            var committed=ReadJournal(_destination);
            if(committed.Phase=="completed")return "already-completed";
            if(committed.Phase!="ready")throw new IOException("Unexpected committed migration phase. Existing data preserved.");
            // The snapshot is re-verified because the rename has already happened. FinishRegistry
            // only fills anchors that are still absent, so repeating it changes nothing already
            // written.
            VerifySnapshot(_destination,committed);
            FinishRegistry(_destination,committed);
            return "resumed-after-commit";
        }
        EnsurePlainPath(_source);EnsurePlainPath(_stage);
        // This is checked only when no destination exists, so files are not copied while the other
        // edition may be writing them.
        if(otherAppRunning())throw new IOException("Close the Web edition before migrating its data, then reopen Store. Nothing was overwritten.");
        // Migration trabalha em staging irmão. Um JSON parcial ou cancelado nunca parece dado válido; retomada continua deterministicamente.
        if(Directory.Exists(_stage))
        {
            // A staging folder without a readable journal from this owner throws here, so folders
            // from elsewhere are never adopted.
            var existing=ReadJournal(_stage);
            // A ready snapshot must contain exactly its listed files, while a copying one may hold
            // any allowlisted names.
            EnsureLayout(_stage,existing,existing.Phase=="ready");
            if(existing.Phase=="ready")
            {
                VerifySnapshot(_stage,existing);Commit(existing);return "resumed-ready-snapshot";
            }
            if(existing.Phase!="copying")throw new IOException("Unexpected migration phase.");
            // Reenquadra staging velho; evita destruir origem ou marcar backup incompleto como pronto.
            Directory.Move(_stage,_stage+".interrupted-"+Guid.NewGuid().ToString("N"));
        }
        var journal=new MigrationJournal{Owner=Owner,Phase="copying",CreatedAtUtc=DateTime.UtcNow};
        // O diretório só passa a ser descoberto depois que o diário correspondente existe.
        // Staging prévio de outra edição é numerado; o Store nunca recebe ownership automático dele.
        var bootstrap=_stage+".bootstrap-"+Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(bootstrap);
        _checkpoint?.Invoke("bootstrap-created");
        WriteJournal(bootstrap,journal);
        _checkpoint?.Invoke("bootstrap-journal-written");
        Directory.Move(bootstrap,_stage);
        _checkpoint?.Invoke("journal-created");
        Directory.CreateDirectory(Path.Combine(_stage,"migration-backup"));
        // Source files are hashed before any copy, and these hashes are the reference both for the
        // copies and for the final comparison.
        var first=ReadSourceInventory();
        journal.Anchors=ReadAnchors();
        foreach(var file in first)
        {
            var backup=Path.Combine(_stage,"migration-backup",file.Name);
            // The source is opened while allowing other readers and writers. The backup uses
            // CreateNew, so a leftover file of that name throws instead of being overwritten, and
            // write-through plus Flush(true) push the data to disk before hashing.
            using(var input=new FileStream(Path.Combine(_source,file.Name),FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
            using(var output=new FileStream(backup,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.WriteThrough))
            {
                input.CopyTo(output);
                output.Flush(true);
            }
            // A hash mismatch means the source changed after the inventory was taken.
            if(Hash(backup)!=file.Sha256)throw new IOException("Source changed while copying. Close Web and retry; origin is preserved.");
            // The live copy is made from the verified backup, not from the source, so both hold
            // the same bytes. File.Copy without overwrite throws if the target already exists.
            File.Copy(backup,Path.Combine(_stage,file.Name));
            _checkpoint?.Invoke("copied-"+file.Name);
        }
        // Inventário/hash/timestamps do Web não podem mudar durante o snapshot.
        if(!SameInventory(first,ReadSourceInventory())||!SameAnchors(journal.Anchors,ReadAnchors()))
            throw new IOException("Source changed during migration. Retry with Web closed; no destination was committed.");
        // The ready phase is saved before the commit, so a crash from here on resumes through the
        // ready branch instead of copying again.
        journal.Files=first;
        journal.Phase="ready";
        WriteJournal(_stage,journal);
        _checkpoint?.Invoke("snapshot-ready");
        Commit(journal);
        // An empty source still commits a destination that holds only the journal and an empty
        // backup folder.
        return first.Count==0?"fresh-store-profile":"migrated";
    }

    private void Commit(MigrationJournal journal)
    {
        EnsurePlainPath(_destination);EnsurePlainPath(_stage);
        // The snapshot is verified again just before the rename, since the staging files could
        // have changed after they were written.
        VerifySnapshot(_stage,journal);
        // Directory.Move throws if the destination already exists, so an existing destination is
        // never replaced.
        Directory.Move(_stage,_destination);
        _checkpoint?.Invoke("directory-committed");
        FinishRegistry(_destination,journal);
    }

    private void FinishRegistry(string directory,MigrationJournal journal)
    {
        // Crash após o rename ainda é retomado pelo diário.
        foreach(var name in AnchorNames)
        {
            // A null journal value writes nothing, and an anchor the destination already has is
            // kept, so a retry never overwrites it.
            var value=journal.Anchors.GetValueOrDefault(name);
            if(value is not null&&_readDestinationAnchor(name)is null)_writeDestinationAnchor(name,value);
            _checkpoint?.Invoke("anchor-"+name);
        }
        // Anchor values are cleared before the completed journal is written, so they are not left
        // behind in the destination folder.
        journal.Phase="completed";journal.CompletedAtUtc=DateTime.UtcNow;journal.Anchors.Clear();
        WriteJournal(directory,journal);
    }

    private List<MigrationFile> ReadSourceInventory()
    {
        var files=new List<MigrationFile>();
        foreach(var (name,maxBytes) in AllowedFiles)
        {
            // Missing files are skipped, so the inventory lists only the allowlisted files that
            // exist. An oversized file stops the migration with an exception.
            var path=Path.Combine(_source,name);EnsurePlainPath(path);
            if(!File.Exists(path))continue;
            var info=new FileInfo(path);
            if(info.Length>maxBytes)throw new IOException("A migration file exceeds its supported size. Source is preserved.");
            files.Add(new MigrationFile{Name=name,Bytes=info.Length,Sha256=Hash(path)});
        }
        return files;
    }

    private Dictionary<string,string?> ReadAnchors()
    {
        var result=new Dictionary<string,string?>();
        foreach(var name in AnchorNames)
        {
            var value=_readSourceAnchor(name);
            // O formato atua como bound fail-closed para o diário; valores normais têm poucos bytes.
            if(value?.Length>16*1024)throw new IOException("Unexpected license anchor size.");
            result[name]=value;
        }
        return result;
    }

    /// <summary>
    /// The lists are equal only if they have the same count and match in name, size and hash at
    /// every position.
    /// </summary>
    private static bool SameInventory(List<MigrationFile> a,List<MigrationFile> b)=>a.Count==b.Count&&
        a.Zip(b).All(p=>p.First.Name==p.Second.Name&&p.First.Bytes==p.Second.Bytes&&p.First.Sha256==p.Second.Sha256);

    /// <summary>
    /// Null equals null, so an anchor that was absent at both reads still counts as unchanged.
    /// </summary>
    private static bool SameAnchors(Dictionary<string,string?> a,Dictionary<string,string?> b)=>AnchorNames.All(n=>
        a.GetValueOrDefault(n)==b.GetValueOrDefault(n));

    private static string Hash(string path)
    {
        using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
        // The result is uppercase hexadecimal, 64 characters for SHA-256, and VerifySnapshot
        // relies on that length.
        return Convert.ToHexString(SHA256.HashData(input));
    }

    private static void VerifySnapshot(string directory,MigrationJournal journal)
    {
        EnsurePlainPath(directory);EnsureLayout(directory,journal,exact:true);
        // Duplicate names are rejected, because two entries for one name could each pass the
        // per-file checks.
        if(journal.Files.Select(f=>f.Name).Distinct(StringComparer.Ordinal).Count()!=journal.Files.Count)
            throw new IOException("Duplicate migration entries.");
        foreach(var file in journal.Files)
        {
            // Even though the journal came from disk, each entry must be allowlisted, within its
            // cap, and carry a 64-character hash.
            if(!AllowedFiles.TryGetValue(file.Name,out var max)||file.Bytes<0||file.Bytes>max||file.Sha256.Length!=64)
                throw new IOException("Invalid migration inventory.");
            // Short-circuit verifica backup e arquivo ativo; qualquer corrupção falha sem mutar origem.
            foreach(var candidate in new[]{Path.Combine(directory,file.Name),Path.Combine(directory,"migration-backup",file.Name)})
            {
                EnsurePlainPath(candidate);
                // Both the live file and its backup must exist with the recorded size and hash.
                // Because of the || order, the hash is computed only when the file exists and its
                // size matches.
                if(!File.Exists(candidate)||new FileInfo(candidate).Length!=file.Bytes||Hash(candidate)!=file.Sha256)
                    throw new IOException("Migration snapshot integrity failed. Source and backup are preserved.");
            }
        }
    }

    private static MigrationJournal ReadJournal(string directory)
    {
        var path=Path.Combine(directory,JournalName);EnsurePlainPath(path);
        // A journal that is missing or larger than 64 KiB is treated as a folder this code does
        // not own.
        if(!File.Exists(path)||new FileInfo(path).Length>64L*1024)throw new IOException("Unowned migration folder. Existing data preserved.");
        var journal=JsonSerializer.Deserialize<MigrationJournal>(File.ReadAllText(path))
            ?? throw new IOException("Invalid migration journal.");
        // A SchemaVersion absent from the JSON keeps the default of 1. Another owner, null lists,
        // or any unknown anchor key are rejected.
        if(journal.Owner!=Owner||journal.SchemaVersion!=1||journal.Files is null||journal.Anchors is null||journal.Anchors.Keys.Any(k=>!AnchorNames.Contains(k)))
            throw new IOException("Invalid migration journal.");
        return journal;
    }

    private static void WriteJournal(string directory,MigrationJournal journal)
    {
        AtomicFileWriter.WriteAllText(Path.Combine(directory,JournalName),JsonSerializer.Serialize(journal,new JsonSerializerOptions{WriteIndented=true}));
    }

    private static void EnsureLayout(string directory,MigrationJournal journal,bool exact)
    {
        // Exact mode allows only the names listed in the journal; otherwise any allowlisted name
        // is accepted.
        var expected=exact?journal.Files.Select(f=>f.Name).ToHashSet(StringComparer.Ordinal):AllowedFiles.Keys.ToHashSet(StringComparer.Ordinal);
        foreach(var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            EnsurePlainPath(entry);
            var name=Path.GetFileName(entry);
            // Besides the journal itself, leftover temporary journal files named
            // .migration.json.<32 lowercase hex>.tmp are tolerated, up to 64 KiB each.
            if(name==JournalName&&File.Exists(entry))continue;
            if(File.Exists(entry)&&Regex.IsMatch(name,@"^\.migration\.json\.[a-f0-9]{32}\.tmp$")&&new FileInfo(entry).Length<=64*1024)continue;
            // The backup folder may hold only plain files with expected names; a nested folder or
            // an unknown file throws.
            if(name=="migration-backup"&&Directory.Exists(entry))
            {
                // Backup é apenas retomada de staging. Nunca é copiado como banco/licença durante committed live retry.
                foreach(var nested in Directory.EnumerateFileSystemEntries(entry))
                {
                    EnsurePlainPath(nested);
                    if(!File.Exists(nested)||!expected.Contains(Path.GetFileName(nested)))throw new IOException("Unexpected migration backup entry.");
                }
                continue;
            }
            // Any other subfolder or unexpected file rejects the whole folder.
            if(!File.Exists(entry)||!expected.Contains(name))throw new IOException("Unexpected migration entry. Existing data preserved.");
        }
    }

    internal static void EnsurePlainPath(string path)
    {
        // Usa também os pais: origem/staging linkado pode estar fora do nome do arquivo e uma
        // migração não deve seguir links que saem de %LOCALAPPDATA%.
        for(var current=Path.GetFullPath(path);current!=null;current=Path.GetDirectoryName(current))
        {
            FileAttributes attributes;
            // Example: for a path ending in LanriRel\app_settings.json, this checks the file and
            // then each folder up to the drive root. Parts that do not exist yet are skipped, so a
            // path that has not been created yet passes.
            try{attributes=File.GetAttributes(current);}
            catch(FileNotFoundException){continue;}catch(DirectoryNotFoundException){continue;}
            if((attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Automatic migration does not follow linked files or directories.");
        }
    }

    internal sealed class MigrationJournal
    {
        /// <summary>
        /// Phase moves from copying to ready to completed, and Run compares against these exact
        /// strings.
        /// </summary>
        public string Owner{get;set;}="";public int SchemaVersion{get;set;}=1;public string Phase{get;set;}="";
        public DateTime CreatedAtUtc{get;set;}public DateTime? CompletedAtUtc{get;set;}
        public List<MigrationFile> Files{get;set;}=[];
        public Dictionary<string,string?> Anchors{get;set;}=[];
    }
    /// <summary>
    /// Sha256 holds the uppercase hex digest from Hash, and Bytes is the file size at inventory
    /// time.
    /// </summary>
    internal sealed class MigrationFile{public string Name{get;set;}="";public long Bytes{get;set;}public string Sha256{get;set;}="";}
}
