/*
 * Renders a Canvas into an image file. It lays the canvas out again at its current actual size,
 * draws it into a 96-DPI Pbgra32 bitmap, and writes that bitmap as one frame with the given
 * encoder, or with a PNG encoder when none is passed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using System.Windows.Media.Imaging;

namespace Example08_Clockgroup2
{
    /// <summary>
    /// Canvasを一時的に拡張するExtension
    /// </summary>
    public static class CanvasExtension
    {
        /// <summary>
        /// CanvasをBitmapImageの画像にして保存する
        /// </summary>
        /// <param name="canvas">保存するCanvas</param>
        /// <param name="path">保存するファイルのパス</param>
        /// <param name="encoder">保存時に使用するBitmapEncoder</param>
        public static void SaveImage(this Canvas canvas, string path, BitmapEncoder encoder = null)
        {
            var sizeCanvas = new Size(canvas.ActualWidth, canvas.ActualHeight);

            canvas.Measure(sizeCanvas);
            canvas.Arrange(new Rect(sizeCanvas));

            // At 96 DPI one device-independent unit is one pixel, so the image matches the
            // on-screen size; the int cast drops any fractional part.
            var renderTarget = new RenderTargetBitmap(
                (int)sizeCanvas.Width,
                (int)sizeCanvas.Height,
                96d,
                96d,
                PixelFormats.Pbgra32);
            renderTarget.Render(canvas);

            // FileMode.Create overwrites an existing file of the same name.
            using (var stream = new FileStream(path, FileMode.Create))
            {
                encoder = encoder ?? new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderTarget));
                encoder.Save(stream);
            }
        }
    }
}
