/*
 * Renders QR codes as opaque BGRA WriteableBitmaps. The two-argument Generar encodes the content
 * itself and sizes the white border so it equals MargenMm once the bitmap is stretched over an
 * element of the given side. The one-argument overload lets ZXing draw a fixed four-module margin
 * at 400 px. Both end in ConstruirBitmapDesdePixelesBgra, which copies the pixel buffer into the
 * bitmap's framebuffer.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;
using ZXing.Rendering;

namespace SolvaDor.Modules.Impresos.Engine;

internal static class LegacyQrBitmapGenerator
{
    private const int LadoPixeles = 400;
    private const int MargenModulos = 4;
    public const double MargenMm = 2;

    /// <summary>
    /// This is the side left for the code once MargenMm is taken off both edges, e.g. 30 mm gives
    /// 26 mm.
    /// </summary>
    public static double LadoDelCodigoMm(double ladoElementoMm) => ladoElementoMm - (2 * MargenMm);

    public static WriteableBitmap Generar(string contenido, double ladoElementoMm)
    {
        if (string.IsNullOrWhiteSpace(contenido))
            throw new ArgumentException("El contenido del código QR no puede estar vacío.", nameof(contenido));
        // An element of 4 mm or less leaves no room for the code after the margins, so the
        // fixed-margin overload is used instead.
        if (ladoElementoMm <= 2 * MargenMm) return Generar(contenido);

        var codigo = Encoder.encode(contenido, ErrorCorrectionLevel.M, new Dictionary<EncodeHintType, object>());
        var matriz = codigo.Matrix;
        int modulos = matriz.Width;
        // Each module gets a whole number of pixels, rounded up, so the code is at least 400 px
        // wide; e.g. 21 modules give 20 px each and 420 px in all.
        int moduloPixeles = Math.Max(1, (int)Math.Ceiling((double)LadoPixeles / modulos));
        int anchoCodigoPixeles = modulos * moduloPixeles;

        // The 2 mm margin is scaled by the code area's pixels per mm; e.g. 420 px over 26 mm gives
        // round(420 × 2 / 26) = 32 px per side and 484 px in total.
        int margenPixeles = (int)Math.Round(anchoCodigoPixeles * MargenMm / LadoDelCodigoMm(ladoElementoMm));
        int anchoPixeles = anchoCodigoPixeles + (2 * margenPixeles);
        int altoPixeles = anchoPixeles;

        var pixeles = new byte[anchoPixeles * altoPixeles * 4];
        // Setting every byte to 255 gives an opaque white background.
        for (int i = 0; i < pixeles.Length; i++) pixeles[i] = 255;

        for (int y = 0; y < modulos; y++)
        {
            for (int x = 0; x < modulos; x++)
            {
                // Only dark modules are painted. Each one fills a moduloPixeles square shifted by
                // the margin, written as black with full alpha in B, G, R, A byte order.
                if (matriz[x, y] != 1) continue;
                for (int dy = 0; dy < moduloPixeles; dy++)
                {
                    int fila = (margenPixeles + y * moduloPixeles + dy) * anchoPixeles * 4;
                    for (int dx = 0; dx < moduloPixeles; dx++)
                    {
                        int columna = margenPixeles + x * moduloPixeles + dx;
                        int pixel = fila + columna * 4;
                        pixeles[pixel] = 0;
                        pixeles[pixel + 1] = 0;
                        pixeles[pixel + 2] = 0;
                        pixeles[pixel + 3] = 255;
                    }
                }
            }
        }

        return ConstruirBitmapDesdePixelesBgra(anchoPixeles, altoPixeles, pixeles);
    }

    public static WriteableBitmap Generar(string contenido)
    {
        if (string.IsNullOrWhiteSpace(contenido))
            throw new ArgumentException("El contenido del código QR no puede estar vacío.", nameof(contenido));

        var escritor = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new QrCodeEncodingOptions
            {
                ErrorCorrection = ErrorCorrectionLevel.M,
                Margin = MargenModulos,
                Width = LadoPixeles,
                Height = LadoPixeles
            }
        };
        PixelData datos = escritor.Write(contenido);
        return ConstruirBitmapDesdePixelesBgra(datos.Width, datos.Height, datos.Pixels);
    }

    internal static WriteableBitmap ConstruirBitmapDesdePixelesBgra(int width, int height, byte[] pixelesBgra)
    {
        var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        using (ILockedFramebuffer framebuffer = bitmap.Lock())
        {
            int filaOrigen = width * 4;
            // A single copy works only when framebuffer rows have no padding; otherwise each row
            // of width × 4 bytes goes to its own stride offset. The buffer must hold width ×
            // height × 4 bytes.
            if (framebuffer.RowBytes == filaOrigen)
            {
                Marshal.Copy(pixelesBgra, 0, framebuffer.Address, pixelesBgra.Length);
                return bitmap;
            }
            for (var y = 0; y < height; y++)
                Marshal.Copy(pixelesBgra, y * filaOrigen, framebuffer.Address + (y * framebuffer.RowBytes), filaOrigen);
        }
        return bitmap;
    }
}
