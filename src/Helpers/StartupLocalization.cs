/*
 * Picks the interface language for startup messages and shows localized startup dialogs before the
 * main window exists. SelectLanguage reads a Language string from up to two settings files in
 * order and accepts only es, en or pt. If neither file gives one, it falls back to the system UI
 * language and then to Spanish. Show merges the matching string resource dictionary, then displays
 * text built by Message, which holds the translations inline so the dialog still works if
 * resources fail to load.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace LanriRel.Helpers;

internal static class StartupLocalization
{
    /// <summary>
    /// The store-side settings file is tried first, then the web-side one, then the two-letter OS
    /// UI language.
    /// </summary>
    internal static string Language() => SelectLanguage(
        Path.Combine(AppStoragePaths.DataRoot,"app_settings.json"),
        Path.Combine(AppStoragePaths.WebDataRoot,"app_settings.json"),
        System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

    internal static string SelectLanguage(string storeSettings,string webSettings,string systemLanguage)
    {
        // Distinct drops the second path when both name the same file, compared
        // case-insensitively, so that file is read only once.
        foreach(var path in new[]{storeSettings,webSettings}.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // A linked file or folder makes this throw IOException, and the catch below turns
                // that into skipping this path.
                StoreDataMigration.EnsurePlainPath(path);
                var info = new FileInfo(path);
                // Files over 8 MiB are skipped. The length is checked again on the open stream
                // because the file can change between the two reads.
                if(!info.Exists || info.Length > 8L * 1024 * 1024)continue;
                using var stream = new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
                if(stream.Length > 8L * 1024 * 1024)continue;
                // Depth is capped at 32; deeper JSON throws JsonException, and the file is
                // skipped.
                using var document = JsonDocument.Parse(stream,new JsonDocumentOptions{MaxDepth=32});
                if(document.RootElement.ValueKind==JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("Language",out var value) &&
                   value.ValueKind==JsonValueKind.String)
                {
                    // A recognized value wins at once, while an unsupported one such as fr falls
                    // through to the next file.
                    var selected=Normalize(value.GetString());
                    if(selected is not null)return selected;
                }
            }
            // Settings may be absent or transiently locked before first-run setup; startup then uses
            // the supported in-process default instead of blocking before the window exists.
            catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or
                JsonException or ArgumentException or System.Security.SecurityException){}
        }
        // Example: with no usable settings and an OS language of de, the result is es.
        return Normalize(systemLanguage) ?? "es";
    }

    /// <summary>
    /// The match ignores case, so EN becomes en. Anything else, including null, returns null so
    /// that callers fall back.
    /// </summary>
    private static string? Normalize(string? language)=>language?.ToLowerInvariant() switch
    {
        "es"=>"es",
        "en"=>"en",
        "pt"=>"pt",
        _=>null
    };

    internal static void Show(StartupIssue issue, MessageBoxImage image=MessageBoxImage.Information)
    {
        // The language is resolved once so that the resources and the message use the same one.
        var language=Language();
        try
        {
            Application.Current?.Resources.MergedDictionaries.Add(new ResourceDictionary
            {Source=new Uri($"/MileDex DJ Helper;component/Themes/Languages/StringResources.{language}.xaml",UriKind.Relative)});
        }
        // The localized message retains the ordered fallback when resources cannot be loaded.
        catch(Exception){}
        // The message text comes from Message, not from the merged resources.
        AppDialog.Show(Message(issue,language),"DJ Helper",MessageBoxButton.OK,image);
    }

    internal static string Message(StartupIssue issue,string? language=null)
    {
        // A null language reads the settings again, and an unsupported one becomes es.
        var selected=Normalize(language??Language())??"es";
        // An issue value outside the three handled cases throws ArgumentOutOfRangeException.
        return issue switch
        {
            StartupIssue.FileActivation=>selected switch
            {
                "en"=>"We could not contact the open window. Close that window and try opening your files again.",
                "pt"=>"Não foi possível contatar a janela aberta. Feche essa janela e tente abrir seus arquivos novamente.",
                _=>"No se pudo comunicar con la ventana abierta. Cerrá esa ventana y volvé a intentar abrir tus archivos."
            },
            StartupIssue.DataPreparation=>selected switch
            {
                "en"=>"We could not prepare the Store edition data. Your Web edition and its data remain unchanged. Close the Web edition and try again. If the problem persists, contact support@contact.example before deleting or replacing files.",
                "pt"=>"Não foi possível preparar os dados da edição Store. A edição Web e seus dados permanecem intactos. Feche a edição Web e tente novamente. Se o problema persistir, contate support@contact.example antes de excluir ou substituir arquivos.",
                _=>"No pudimos preparar los datos de la edición Store. Tu versión Web y sus datos permanecen intactos. Cerrá la edición Web e intentá nuevamente. Si persiste, contactá support@contact.example antes de borrar o reemplazar archivos."
            },
            StartupIssue.UnexpectedError=>selected switch
            {
                "en"=>"An unexpected error occurred and the app needs to close. Contact support@contact.example with the steps and app version. Review any diagnostics before sharing them; do not send license keys or payment details.",
                "pt"=>"Ocorreu um erro inesperado e o aplicativo precisa fechar. Contate support@contact.example com os passos e a versão. Revise os diagnósticos antes de compartilhá-los; não envie chaves de licença nem dados de pagamento.",
                _=>"Ocurrió un error inesperado y la app debe cerrarse. Contactá support@contact.example con los pasos y la versión. Revisá los diagnósticos antes de compartirlos; no envíes claves de licencia ni datos de pago."
            },
            _=>throw new ArgumentOutOfRangeException(nameof(issue))
        };
    }
}
