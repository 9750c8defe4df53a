// Stand-in for ZXing.SkiaSharp.BarcodeWriter (package ZXing.Net.Bindings.SkiaSharp, not served):
// encodes with ZXing.Net's BarcodeWriterPixelData and copies the BGRA pixels into an SKBitmap.
using System;
using System.Runtime.InteropServices;
using SkiaSharp;
using ZXing.Common;

namespace ZXing.SkiaSharp
{
    public class BarcodeWriter
    {
        public BarcodeFormat Format { get; set; }

        public EncodingOptions Options { get; set; }

        public SKBitmap Write(string contents)
        {
            var pixelWriter = new ZXing.BarcodeWriterPixelData { Format = Format };
            if (Options != null)
            {
                pixelWriter.Options = Options;
            }

            var pixelData = pixelWriter.Write(contents);
            var bitmap = new SKBitmap(new SKImageInfo(pixelData.Width, pixelData.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
            Marshal.Copy(pixelData.Pixels, 0, bitmap.GetPixels(), Math.Min(pixelData.Pixels.Length, bitmap.ByteCount));
            bitmap.NotifyPixelsChanged();
            return bitmap;
        }
    }
}
