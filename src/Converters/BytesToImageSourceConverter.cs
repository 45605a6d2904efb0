using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LanriRel.Converters;

/// <summary>
/// Convierte un arreglo de bytes (por ejemplo, la portada del álbum) en una imagen
/// que WPF puede renderizar. Devuelve null cuando el valor no es válido para que
/// el DataTemplate pueda ocultar la imagen sin generar errores.
/// </summary>
public class BytesToImageSourceConverter : IValueConverter
{
    /// <summary>
    /// The cache is keyed by array identity, not content. An entry lives only as long as its array,
    /// so a new array with equal bytes is decoded again.
    /// </summary>
    private static readonly ConditionalWeakTable<byte[], ImageSource> Cache = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not byte[] bytes || bytes.Length == 0)
            return null;

        if (Cache.TryGetValue(bytes, out var cached))
            return cached;

        try
        {
            var bitmap = new BitmapImage();
            using (var stream = new MemoryStream(bytes))
            {
                bitmap.BeginInit();
                // OnLoad decodes during EndInit, so the stream can be disposed right after.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // Decodes at 64 pixels wide with height scaled to match; larger displays upscale.
                bitmap.DecodePixelWidth = 64;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
            }
            // Frozen, the bitmap can be shared through the cache and used across threads.
            bitmap.Freeze();
            Cache.AddOrUpdate(bytes, bitmap);
            return bitmap;
        }
        catch
        {
            // Bytes that fail to decode give null and are not cached, so each call retries them.
            return null;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}
