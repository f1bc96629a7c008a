/*
 * Renders text as a QR code at error-correction level Q, either as a frozen WPF bitmap for display
 * or as a PNG file on disk.
 */
using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;
namespace CYVATIX.Services;
public static class QrCodeImageService
{
 public static BitmapImage CreateBitmap(string text,int pixelsPerModule=7)
 {
   using var generator=new QRCodeGenerator();using var data=generator.CreateQrCode(text,QRCodeGenerator.ECCLevel.Q);using var qr=new PngByteQRCode(data);using var ms=new MemoryStream(qr.GetGraphic(pixelsPerModule));
   // OnLoad caching reads the whole stream before it is disposed, and freezing lets the bitmap be
   // used across threads.
   var bitmap=new BitmapImage();bitmap.BeginInit();bitmap.CacheOption=BitmapCacheOption.OnLoad;bitmap.StreamSource=ms;bitmap.EndInit();bitmap.Freeze();return bitmap;
 }
 public static void SavePng(string text,string path,int pixelsPerModule=12)
 {
   // The target folder is created before the bytes are written. The default module size is larger
   // than the on-screen default, so the image is bigger.
   using var generator=new QRCodeGenerator();using var data=generator.CreateQrCode(text,QRCodeGenerator.ECCLevel.Q);using var qr=new PngByteQRCode(data);Directory.CreateDirectory(Path.GetDirectoryName(path)!);File.WriteAllBytes(path,qr.GetGraphic(pixelsPerModule));
 }
}
