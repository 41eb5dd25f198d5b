/*
 * Moves a two-colour ellipse back and forth across a canvas on a clock that is created stopped in
 * InitializeWindow and is later stepped by seeking rather than left to run in real time.
 * StartAnimation seeks the shared clock through 288 frame times. For each frame it renders cvs1 to
 * a temporary frame.png and, when a save dialog gave a path, appends that image to an AVI file.
 * Every twelfth frame it sets that PNG as cvsBlur's background at 0.9 opacity. DoEvents then pumps
 * the dispatcher so the change is drawn while the loop is still running.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Example09_Blur
{
	/// <summary>
	/// MainWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>移動に要する時間</summary>
		private const double TIME = 3;

		/// <summary>AnimationClock</summary>
		private AnimationClock _clock;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public MainWindow()
		{
			// InitializeComponent has to run first, so that cvsPic exists before InitializeWindow
			// adds the ellipse to it.
			InitializeComponent();
			InitializeWindow();
		}

		/// <summary>
		/// btnAvi click event
		/// </summary>
		/// <param name="sender">object</param>
		/// <param name="e">RoutedEventArgs</param>
		private void btnAvi_Click(
			object sender, 
			RoutedEventArgs e)
		{
			// GetAviFilePath returns an empty string rather than null when the dialog is
			// cancelled, so the length check alone decides whether recording starts.
			string aviFilePath = GetAviFilePath();
			if (0 < aviFilePath.Length) {
				//アニメーション開始
				StartAnimation(aviFilePath);
			}
		}

		/// <summary>
		/// btnClear click event
		/// </summary>
		/// <param name="sender">object</param>
		/// <param name="e">RoutedEventArgs</param>
		private void btnClear_Click(
			object sender,
			RoutedEventArgs e)
		{
			//背景を透明に
			cvsBlur.Background = new SolidColorBrush(Colors.Transparent);
		}

		/// <summary>
		/// btnStart click event
		/// </summary>
		/// <param name="sender">object</param>
		/// <param name="e">RoutedEventArgs</param>
		private void btnStart_Click(
			object sender,
			RoutedEventArgs e)
		{
			//アニメーション開始
			StartAnimation(string.Empty);
		}

		/// <summary>
		/// フェード用のイメージブラシを取得する
		/// ビット絵をキャッシュオフで開くとうまくいかないので、この処理を挟んでいる
		/// </summary>
		/// <param name="filename">ファイル名</param>
		/// <param name="opacity">半透明度</param>
		/// <returns>ImageBrush</returns>
		private ImageBrush GetFadeImageBrush(
			string filename,
			double opacity)
		{
			//ビット絵を開く
			var bi = new BitmapImage();
			using (var fs = File.OpenRead(filename)) {
				bi.BeginInit();
				//キャッシュオフ
				bi.CacheOption = BitmapCacheOption.OnLoad;
				bi.StreamSource = fs;
				// With OnLoad caching, EndInit reads the whole stream into memory, so the bitmap
				// no longer depends on the file. That lets frame.png be overwritten by the next
				// SaveImage and deleted after the loop.
				bi.EndInit();
				fs.Close();
			}

			return new ImageBrush(bi) {
				//半透明度を適用
				Opacity = opacity
			};
		}

		/// <summary>
		/// AVIファイルのパスを取得する
		/// </summary>
		/// <returns>AVIファイルのパス</returns>
		private string GetAviFilePath()
		{
			var sfd = new Microsoft.Win32.SaveFileDialog {
				Filter = "aviファイル|*.avi;*.avi"
			};
			var filepath = string.Empty;
			// ShowDialog returns a nullable bool. Only true means a file was chosen; cancel or
			// close leaves the path empty.
			if (sfd.ShowDialog() == true) {
				//ファイルが選択されたら値を返す
				filepath = sfd.FileName;
			}

			return filepath;
		}

		/// <summary>
		/// 現在のディスパッチャーキューにあるすべての処理を実行する
		/// </summary>
		private void DoEvents()
		{
			var frame = new DispatcherFrame();
			DispatcherOperationCallback d = delegate(object obj) {
				((DispatcherFrame)obj).Continue = false;
				return null;
			};
			// The callback is queued at Background priority, which is below render and input. It
			// therefore runs only after those pending operations, and it ends the nested frame
			// that PushFrame starts so PushFrame can return.
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, d, frame);
			Dispatcher.PushFrame(frame);
		}

		/// <summary>
		/// ウィンドウを初期化する
		/// </summary>
		private void InitializeWindow()
		{
			//絵を描く
			var el = new Ellipse {
				Width = 60,
				Height = 60
			};
			Canvas.SetLeft(el, 0);
			Canvas.SetTop(el, 100);
			var gsc = new GradientStopCollection();
			// Both stops sit at offset 0.5, so the default diagonal gradient splits the circle
			// sharply into a yellow half and a red half instead of blending them.
			gsc.Add(new GradientStop(Colors.Yellow, 0.5));
			gsc.Add(new GradientStop(Colors.Red, 0.5));
			el.Fill = new LinearGradientBrush(gsc);
			cvsPic.Children.Add(el);

			//時間を定義する
			var animation = new DoubleAnimation(
				455,
				new Duration(TimeSpan.FromSeconds(TIME))) {
				// Canvas.Left goes from its base value 0 to 455 in TIME seconds and then back, so
				// one cycle lasts 6 seconds. StartAnimation covers it with 48 × 3 × 2 = 288 frames
				// at t/48 seconds, the last at 287/48 ≈ 5.98 s. The clock is stopped right after
				// being applied and waits for StartAnimation.
				AutoReverse = true,
				RepeatBehavior = RepeatBehavior.Forever
			};
			//クロックを生成する
			_clock = animation.CreateClock();
			//オブジェクトを紐付ける
			el.ApplyAnimationClock(Canvas.LeftProperty, _clock);
			//アニメーションを一時停止する
			_clock.Controller.Stop();
		}

		/// <summary>
		/// アニメーションを開始する
		/// </summary>
		/// <param name="filepath">AVIファイルのパス</param>
		private void StartAnimation(string filepath)
		{
			///////////////////////////////////////////////////
			//初期化処理
			///////////////////////////////////////////////////
			var isAVIFile =  0 < filepath.Length;

			//fps値を定義する
			var fps = 48;

			//フレーム数 = fps値 * TIME(秒) * 2 (往復)
			var max = (int)(fps * TIME * 2);

			//int → double のシーケンスを生成する
			var seq = from t in Enumerable.Range(0, max) 
			          select (double)t / fps;

			//AVI用のストリーム
			AviFile.VideoStream stream = null;

			//AVI用のマネージャー
			AviFile.AviManager aviManager = null;

			//ファイルの出力先が指定されたら、AVIにアニメーションの様子を出力する
			if (isAVIFile) aviManager = new AviFile.AviManager(filepath, false);
			
			//描いた絵を一時的に保存するファイル名
			var framepath = "frame.png";

			//フレーム数
			var i = 0;

			//////////////////////////////////////////////////////
			//1フレーム分の絵を描く
			//////////////////////////////////////////////////////
			foreach (var displayTime in seq) {
				//↑までのフレーム数
				i++;

				//クロックの時間をフレーム時間に変更する
				_clock.Controller.SeekAlignedToLastTick(
					TimeSpan.FromSeconds(displayTime),
					TimeSeekOrigin.BeginTime);

				//レイアウトを更新する
				cvs1.UpdateLayout();

				//ビットマップを画像に保存する
				cvs1.SaveImage(framepath);
			
				//////////////////////////////////////////////////////
				//AVIにアニメーションの様子を出力する
				//////////////////////////////////////////////////////
				if (isAVIFile) {
					//描いた絵をビットマップ形式で開く
					var bmp = new System.Drawing.Bitmap(framepath);

					//AVIにフレームを出力する
					if (stream == null)
						stream = aviManager.AddVideoStream(true, fps, bmp);
					else
						stream.AddFrame(bmp);

					//ビットマップを破棄する
					bmp.Dispose();
				}

				//12フレームごとに背景画像を更新する
				if ((i % 12) == 0) {
					//背景画像を指定して半透明で上書きする
					cvsBlur.Background = GetFadeImageBrush(
						framepath, 0.9);
					//現在のディスパッチャーキューにあるすべての処理を実行する
					DoEvents();
				}
			}

			//AVIの終端処理
			if (isAVIFile) {
				// Closing the manager completes the AVI file that the frame loop appended to.
				aviManager.Close();
				stream = null;
				aviManager = null;
			}

			//アニメーションを停止する
			_clock.Controller.Stop();

			//一時的に保存した画像ファイルを削除する
			File.Delete(framepath);

			//ダイアログボックスを表示する
			MessageBox.Show("OK");
		}

	}
}
