/*
 * Builds localized addresses for the purchase, privacy and terms pages and opens them through the
 * shell. Any language other than en or pt, including null, becomes es, which adds no suffix to the
 * page name.
 */
using System.ComponentModel;using System.Diagnostics;
namespace LanriRel.Services.Implementations;internal static class StoreExternalLinks{internal static Uri Build(StorePublicPage page,string language){var normalized=language?.ToLowerInvariant();var code=normalized is "en"or"pt"?normalized:"es";var suffix=code=="es"?"":"-"+code;var path=page switch{StorePublicPage.Purchase=>"/licencia-store.php?lang="+code,StorePublicPage.Privacy=>"/privacidad"+suffix+".html",StorePublicPage.Terms=>"/terminos"+suffix+".html",_=>throw new ArgumentOutOfRangeException(nameof(page))};
return new Uri("https://djhelper.example"+path);}
internal static bool TryOpen(StorePublicPage page,string language,Action<ProcessStartInfo>? launch=null)=>TryOpen(Build(page,language),launch);
/// <summary>
/// A supplied launch callback replaces Process.Start, and the listed launch errors return false
/// instead of throwing.
/// </summary>
internal static bool TryOpen(Uri uri,Action<ProcessStartInfo>? launch=null){try{var startInfo=new ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true};if(launch is null)Process.Start(startInfo);else launch(startInfo);return true;}catch(Exception ex)when(ex is Win32Exception or InvalidOperationException or IOException or System.Security.SecurityException){return false;}}}
