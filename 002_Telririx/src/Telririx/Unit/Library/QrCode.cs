using System.IO;
using QRCoder;

namespace Telririx.Unit.Library
{
    /// <summary>
    /// Writes QR code images for the screens to show.
    /// </summary>
    public static class QrCode
    {
        private const int PixelsPerModule = 10;

        /// <summary>
        /// Writes url as a black-on-white QR code PNG (error correction level M) to fileName,
        /// replacing any file there.
        /// </summary>
        public static void WriteQrCode(string fileName, string url)
        {
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M))
            {
                File.WriteAllBytes(fileName, new PngByteQRCode(data).GetGraphic(PixelsPerModule));
            }
        }
    }
}
