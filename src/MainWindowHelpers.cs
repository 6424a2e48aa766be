using System;
using System.IO;
using System.Threading.Tasks;

namespace NextImageOCR;

internal static class MainWindowHelpers
{
    public static async Task<Windows.Graphics.Imaging.SoftwareBitmap> ConvertBitmapToSoftwareBitmap(System.Drawing.Bitmap bitmap)
    {
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        // BMP is lossless, so pixels reach the decoder unchanged.
        var netStream = stream.AsStream();
        bitmap.Save(netStream, System.Drawing.Imaging.ImageFormat.Bmp);
        // Saving leaves the stream at its end; flush the adapter and rewind so the decoder reads
        // the image from the start.
        netStream.Flush();
        stream.Seek(0);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        // Awaited before returning so decoding finishes while the stream is still open.
        return await decoder.GetSoftwareBitmapAsync();
    }
}
