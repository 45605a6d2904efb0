/*
 * Turns a DJ library file (a "database V2" file or a ".crate") into a DjLibraryImport. Detect
 * looks for candidate database files, and Read does the import. Read splits the file into
 * name/length records with Records, builds a track from each "otrk" record and resolves its stored
 * path. It then enriches each track from its audio file's ID3 tags, including cue and loop
 * markers, and collects playlists from the crate itself or from the sibling Subcrates folder.
 * Problems that do not stop the import are added to one warnings list that travels through these
 * calls.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Threading;
using LanriRel.Models; namespace LanriRel.Helpers;
/// <summary>
/// Candidate folders are checked under My Music, under UserProfile\Music, and at the root of every
/// ready fixed or removable drive.
/// </summary>
public static class SeratoLibraryReader{public static List<DjLibrarySource>Detect(){var roots=new List<string>{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),"_Serato_"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Music","_Serato_")};foreach(var d in DriveInfo.GetDrives().Where(d=>d.IsReady&&d.DriveType is DriveType.Removable or DriveType.Fixed))roots.Add(Path.Combine(d.RootDirectory.FullName,"_Serato_"));
// The two user paths can coincide, so duplicates are removed case-insensitively, and only folders
// that actually contain a "database V2" file are returned.
return roots.Distinct(StringComparer.OrdinalIgnoreCase).Select(d=>Path.Combine(d,"database V2")).Where(File.Exists).Select(p=>new DjLibrarySource("Serato · database V2",p)).ToList();
}
/// <summary>
/// Each record is a 4-byte ASCII name, a 4-byte big-endian length, then the payload. For example,
/// "vrsn" 00 00 00 04 plus 4 bytes gives one record and moves p by 12. The length check is done in
/// ulong, so a huge declared length cannot overflow the comparison. Nested payloads such as "otrk"
/// are parsed again with this same method.
/// </summary>
internal static List<(string Name,byte[] Value)>Records(byte[]bytes){var list=new List<(string,byte[])>();int p=0;while(p<bytes.Length){if(bytes.Length-p<8)throw new InvalidDataException("Registro Serato truncado.");string n=Encoding.ASCII.GetString(bytes,p,4);uint len=BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(p+4,4));p+=8;if(len>(ulong)(bytes.Length-p))throw new InvalidDataException("Longitud de registro Serato inválida.");list.Add((n,bytes.AsSpan(p,checked((int)len)).ToArray()));p+=(int)len;}return list;}
/// <summary>
/// Files over 256,000,000 bytes are rejected before reading. FileShare.Read lets other readers open
/// the file but not writers.
/// </summary>
private static byte[]ReadBytes(string path){if(new FileInfo(path).Length>256_000_000)throw new InvalidDataException("Archivo Serato demasiado grande.");using var fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);using var ms=new MemoryStream();fs.CopyTo(ms);return ms.ToArray();}
/// <summary>
/// Text is UTF-16 big-endian. An odd byte count cannot be valid, and trailing NULs are trimmed.
/// </summary>
private static string Text(byte[]value){if(value.Length%2!=0)throw new InvalidDataException("Texto UTF-16 Serato inválido.");return Encoding.BigEndianUnicode.GetString(value).TrimEnd('\0');}
internal static string ResolvePath(string value,string databasePath){
if(string.IsNullOrWhiteSpace(value))return"";value=value.Replace('/',Path.DirectorySeparatorChar);
// A blank value, a UNC path (after the slash conversion, "//server" also matches) or a "file:" URI
// becomes "", and Read treats "" as a path to skip.
if(value.StartsWith("\\\\")||value.StartsWith("file:",StringComparison.OrdinalIgnoreCase))return"";
// Relative paths are anchored at the drive root of the database. For example, "Users/x/a.mp3" with
// D:\_Serato_\database V2 becomes D:\Users\x\a.mp3.
if(!Path.IsPathFullyQualified(value))value=Path.Combine(Path.GetPathRoot(Path.GetFullPath(databasePath))!,value.TrimStart(Path.DirectorySeparatorChar));
return Path.GetFullPath(value);
}
public static DjLibraryImport Read(string path,CancellationToken token=default){
path=Path.GetFullPath(path);bool crate=Path.GetExtension(path).Equals(".crate",StringComparison.OrdinalIgnoreCase);
// The file must contain a "vrsn" record.
var records=Records(ReadBytes(path));if(!records.Any(r=>r.Name=="vrsn"))throw new InvalidDataException("No es una biblioteca database V2 ni un crate de Serato.");
var tracks=new List<DjTrackData>();var warnings=new List<string>();
// When a field name repeats, the last occurrence wins. Cancellation is checked once per track.
foreach(var entry in records.Where(r=>r.Name=="otrk")){token.ThrowIfCancellationRequested();var fields=Records(entry.Value).GroupBy(r=>r.Name).ToDictionary(g=>g.Key,g=>g.Last().Value);
// Crates store the track path under "ptrk", while the database stores it under "pfil".
string Field(string name)=>fields.TryGetValue(name,out var v)?Text(v):"";string raw=ResolvePath(Field(crate?"ptrk":"pfil"),path);
if(raw.Length==0){warnings.Add("Ruta no local omitida.");continue;}
// A missing or unparsable "tlen" gives a duration of 0.
var track=new DjTrackData{FilePath=raw,Title=Field("tsng"),Artist=Field("tart"),Album=Field("talb"),Genre=Field("tgen"),Year=Field("ttyr"),Bpm=DjCollectionReader.ParseDouble(Field("tbpm")),Key=Field("tkey"),Comments=Field("tcom"),DurationSeconds=DjCollectionReader.ParseDouble(Field("tlen"))??0};
tracks.Add(ReadAudioTags(track,warnings));
}
// The playlist name comes from the file name, with "%%" replaced by " / ".
var playlists=new List<DjPlaylist>();if(crate)playlists.Add(new DjPlaylist(Path.GetFileNameWithoutExtension(path).Replace("%%"," / "),tracks.Select(t=>t.FilePath).ToList()));
else{var folder=Path.Combine(Path.GetDirectoryName(path)!,"Subcrates");if(Directory.Exists(folder))foreach(var f in Directory.EnumerateFiles(folder,"*.crate").OrderBy(f=>f)){token.ThrowIfCancellationRequested();try{var paths=Records(ReadBytes(f)).Where(r=>r.Name=="otrk").SelectMany(r=>Records(r.Value)).Where(r=>r.Name=="ptrk").Select(r=>ResolvePath(Text(r.Value),path)).Where(p=>p.Length>0).ToList();playlists.Add(new DjPlaylist(Path.GetFileNameWithoutExtension(f).Replace("%%"," / "),paths));}catch(Exception ex)when(ex is IOException or InvalidDataException){warnings.Add("Crate no leído: "+Path.GetFileName(f));}}}
// This fixed note is added on every successful read.
warnings.Add("Cues y loops se leen de tags Serato Markers2/Markers_ en MP3, AIFF y WAV con ID3. No se importan Flips, Smart Crates ni master.sqlite de Serato 4.");
return new DjLibraryImport(crate?"Serato crate":"Serato database V2",path,tracks,playlists,warnings);
}
/// <summary>
/// Missing files are returned unchanged. Library values win, and tag values only fill empty fields,
/// but the duration is always replaced by the audio file's own duration. Cues come from Markers2
/// first, with legacy entries merged after. Any of the listed exceptions yields a warning and the
/// original track.
/// </summary>
private static DjTrackData ReadAudioTags(DjTrackData track,List<string>warnings){if(!File.Exists(track.FilePath))return track;try{using var file=TagLib.File.Create(track.FilePath);var id3=file.GetTag(TagLib.TagTypes.Id3v2) as TagLib.Id3v2.Tag;
var m2=id3?.GetFrames<TagLib.Id3v2.AttachmentFrame>().FirstOrDefault(f=>f.Description=="Serato Markers2");var ml=id3?.GetFrames<TagLib.Id3v2.AttachmentFrame>().FirstOrDefault(f=>f.Description=="Serato Markers_");
var cues=m2!=null?ParseMarkers2(m2.Data.Data):new List<DjCue>();if(ml!=null)cues=MergeLegacy(cues,ml.Data.Data);
return track with{Title=track.Title.Length>0?track.Title:file.Tag.Title??"",Artist=track.Artist.Length>0?track.Artist:file.Tag.FirstPerformer??"",Album=track.Album.Length>0?track.Album:file.Tag.Album??"",Genre=track.Genre.Length>0?track.Genre:file.Tag.FirstGenre??"",Bpm=track.Bpm??(file.Tag.BeatsPerMinute>0?(double)file.Tag.BeatsPerMinute:null),DurationSeconds=file.Properties.Duration.TotalSeconds,Cues=cues};
}
catch(Exception ex)when(ex is IOException or TagLib.CorruptFileException or TagLib.UnsupportedFormatException or FormatException or InvalidDataException){warnings.Add("Tags/cues no leídos: "+Path.GetFileName(track.FilePath));return track;}}
public static List<DjCue>ParseMarkers2(byte[]data){
// The frame payload is the version bytes 01 01 followed by base64 text that may contain line
// breaks.
if(data.Length<2||data[0]!=1||data[1]!=1)throw new InvalidDataException("Versión Markers2 no admitida.");if(data.Length>4_000_000)throw new InvalidDataException("Markers2 demasiado grande.");
string b64=Encoding.ASCII.GetString(data,2,data.Length-2).TrimEnd('\0').Replace("\n","").Replace("\r","");
// A length of 1 mod 4 can never be valid base64, so an "A" is appended before padding. For
// example, 5 characters become 6, then "==" is added to make 8.
if(b64.Length%4==1)b64+="A";b64=b64.PadRight((b64.Length+3)/4*4,'=');byte[]raw=Convert.FromBase64String(b64);
if(raw.Length<2||raw[0]!=1||raw[1]!=1)throw new InvalidDataException("Cabecera Markers2 inválida.");
int p=2;var cues=new List<DjCue>();
while(p<raw.Length&&raw[p]!=0){int n=Array.IndexOf(raw,(byte)0,p);if(n<0||n-p>32||raw.Length-n<5)throw new InvalidDataException("Entrada Markers2 truncada.");string marker=Encoding.ASCII.GetString(raw,p,n-p);uint len=BinaryPrimitives.ReadUInt32BigEndian(raw.AsSpan(n+1,4));p=n+5;if(len>raw.Length-p)throw new InvalidDataException("Longitud Markers2 inválida.");byte[]e=raw.AsSpan(p,(int)len).ToArray();p+=(int)len;
// CUE layout: byte 1 is the slot, bytes 2–5 are milliseconds, bytes 7–9 are RGB, and the name
// starts at byte 12. LOOP layout: bytes 2–5 are the start, bytes 6–9 the end, bytes 15–17 the RGB,
// and the name starts at byte 20. For example, 90500 ms becomes 90.5 s. Other marker types, and
// loops that end at or before their start, are dropped.
if(marker=="CUE"&&len>=13||marker=="LOOP"&&len>=21){bool loop=marker=="LOOP";int color=loop?15:7;double position=BinaryPrimitives.ReadUInt32BigEndian(e.AsSpan(2,4))/1000.0;double? end=loop?BinaryPrimitives.ReadUInt32BigEndian(e.AsSpan(6,4))/1000.0:null;int start=loop?20:12;string name=Encoding.UTF8.GetString(e,start,e.Length-start).TrimEnd('\0');if(loop&&end<=position)continue;cues.Add(new DjCue(name,position,e[1],end,e[color],e[color+1],e[color+2],loop,loop));}}return cues;}
internal static List<DjCue>MergeLegacy(List<DjCue>modern,byte[]data){
// The header is 02 05 followed by a big-endian count of at most 14, then one 22-byte entry per
// count.
if(data.Length<6||data[0]!=2||data[1]!=5)throw new InvalidDataException("Versión Markers_ no admitida.");uint len=BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(2,4));if(len>14||data.Length<6+len*22L)throw new InvalidDataException("Markers_ truncado.");
var cues=new List<DjCue>(modern);const byte loopType=3;
// Entries whose first byte is not 0 are skipped. Loop entries map to slot i-5. Slots already
// filled by Markers2 keep the Markers2 value.
for(int i=0;i<(int)len;i++){var e=data.AsSpan(6+i*22,22);if(e[0]!=0)continue;bool loop=e[20]==loopType;int slot=loop?i-5:i;if(cues.Any(c=>c.Slot==slot&&c.IsLoop==loop))continue;
// Times and colour are syncsafe-encoded. A loop end is read only when byte 5 is 0.
double position=Syncsafe(e.Slice(1,4))/1000.0;double? end=loop&&e[5]==0?Syncsafe(e.Slice(6,4))/1000.0:null;uint rgb=Syncsafe(e.Slice(16,4));
if(loop&&(end==null||end<=position))continue;
string name=modern.FirstOrDefault(c=>c.Slot==slot&&c.IsLoop==loop)?.Name??"";
cues.Add(new DjCue(name,position,slot,end,(int)(rgb>>16&0xff),(int)(rgb>>8&0xff),(int)(rgb&0xff),loop,loop));
}return cues;}
/// <summary>
/// Each byte contributes its low 7 bits, giving a 28-bit value. For example, 00 00 02 01 becomes
/// 2&lt;&lt;7|1 = 257.
/// </summary>
internal static uint Syncsafe(ReadOnlySpan<byte>b)=>(uint)((b[0]&0x7f)<<21|(b[1]&0x7f)<<14|(b[2]&0x7f)<<7|(b[3]&0x7f));
}
