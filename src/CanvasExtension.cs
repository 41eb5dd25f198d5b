/*
 * Renders a Canvas at its current on-screen size into a 96-DPI Pbgra32 bitmap and writes it to a
 * file, creating or overwriting it. The file is written with the encoder passed in, or a PNG
 * encoder when none is given.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Example09_Blur
{
	/// <summary>
	/// CanvasExtension クラス
	/// </summary>
	public static class CanvasExtension
	{
		/// <summary>
		/// Canvasをビットマップ画像に変換する
		/// </summary>
		/// <param name="canvas">変換元のCanvas</param>
		/// <param name="path">出力ファイルパス</param>
		/// <param name="encoder">BitmapEncoder</param>
		public static void SaveImage(
			this Canvas canvas,
			string path,
			BitmapEncoder encoder = null)
		{
			// Measure and Arrange with the canvas's own actual size place it at the origin, so the
			// render is not shifted by its position in the parent.
			var size = new Size(canvas.ActualWidth, canvas.ActualHeight);
			//Canvasの測定
			canvas.Measure(size);
			//Canvasの表示域をリセット
			canvas.Arrange(new Rect(size));

			// Pixel dimensions truncate the layout size, so an ActualWidth of 200.7 gives a bitmap
			// 200 pixels wide.
			var bmp = new RenderTargetBitmap(
				(int)size.Width, (int)size.Height,
				96, 96, System.Windows.Media.PixelFormats.Pbgra32);
			bmp.Render(canvas);

			//引数を指定した場合、その値を使う
			//引数を指定しなかった場合、PngBitmapEncoderを設定する
			encoder = (encoder == null) ? new PngBitmapEncoder() : encoder;

			//ファイルストリーム生成 -> エンコーダー設定 -> 保存
			using (var stream = new FileStream(path, FileMode.Create)) {
				encoder.Frames.Add(BitmapFrame.Create(bmp));
				encoder.Save(stream);
			}
		}
	}
}
