// Stand-in for ZXing.Net's System.Drawing binding (ZXing.CoreCompat.System.Drawing), which no
// package registry serves. It reads a Bitmap's pixels into ZXing.Net's RGBLuminanceSource and
// decodes them with ZXing.Net's own reader.
using System.Drawing;
using ZXing.Common;

namespace ZXing.CoreCompat.System.Drawing;

public class BarcodeReader
{
    public Result Decode(Bitmap bitmap)
    {
        var pixels = new byte[bitmap.Width * bitmap.Height * 4];
        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                var color = bitmap.GetPixel(x, y);
                var offset = (y * bitmap.Width + x) * 4;
                pixels[offset] = color.B;
                pixels[offset + 1] = color.G;
                pixels[offset + 2] = color.R;
                pixels[offset + 3] = color.A;
            }
        }

        var source = new RGBLuminanceSource(pixels, bitmap.Width, bitmap.Height,
            RGBLuminanceSource.BitmapFormat.BGRA32);
        return new BarcodeReaderGeneric().Decode(source);
    }
}
