// Replacement for the AviFile library: it writes uncompressed AVI 1.0 files (24-bit DIB frames)
// with no codec and no Windows AVIFile API.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AviFile
{
	/// <summary>
	/// Video stream of an AVI file: each frame is one '00db' chunk of bottom-up BGR rows
	/// </summary>
	public class VideoStream
	{
		/// <summary>Size of LIST 'hdrl': 'hdrl', the avih chunk (8 + 56) and LIST 'strl' (8 + 116)</summary>
		private const int HDRL_SIZE = 4 + 64 + 124;

		/// <summary>Writer of the AVI file</summary>
		private readonly BinaryWriter _writer;

		/// <summary>Frames per second</summary>
		private readonly double _frameRate;

		/// <summary>Frame width in pixels</summary>
		private readonly int _width;

		/// <summary>Frame height in pixels</summary>
		private readonly int _height;

		/// <summary>Bytes of one row, padded to a multiple of 4</summary>
		private readonly int _rowSize;

		/// <summary>Number of frames written</summary>
		private int _frameCount;

		/// <summary>
		/// Writes the headers, with no frames yet
		/// </summary>
		/// <param name="writer">writer of the AVI file, at its start</param>
		/// <param name="frameRate">frames per second</param>
		/// <param name="width">frame width</param>
		/// <param name="height">frame height</param>
		internal VideoStream(BinaryWriter writer, double frameRate, int width, int height)
		{
			_writer = writer;
			_frameRate = frameRate;
			_width = width;
			_height = height;
			_rowSize = (width * 3 + 3) & ~3;
			WriteHeaders();
		}

		/// <summary>Bytes of one frame's pixels</summary>
		private int FrameSize => _rowSize * _height;

		/// <summary>
		/// Adds a frame of the stream's size
		/// </summary>
		/// <param name="bmp">frame; its alpha is dropped</param>
		public void AddFrame(Bitmap bmp)
		{
			var data = bmp.LockBits(new Rectangle(0, 0, _width, _height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
			try {
				var row = new byte[_rowSize];
				WriteFourCC("00db");
				_writer.Write(FrameSize);
				// DIB の行は下から上へ並ぶ
				for (var y = _height - 1; y >= 0; y--) {
					Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, _width * 3);
					_writer.Write(row);
				}
			} finally {
				bmp.UnlockBits(data);
			}
			_frameCount++;
		}

		/// <summary>
		/// Writes the 'idx1' index after the frames, then the headers again with the final counts and sizes
		/// </summary>
		internal void Finish()
		{
			WriteFourCC("idx1");
			_writer.Write(16 * _frameCount);
			for (var i = 0; i < _frameCount; i++) {
				WriteFourCC("00db");
				_writer.Write(0x10); // AVIIF_KEYFRAME
				// offset from the 'movi' FourCC to the chunk
				_writer.Write(4 + i * (8 + FrameSize));
				_writer.Write(FrameSize);
			}
			_writer.Seek(0, SeekOrigin.Begin);
			WriteHeaders();
		}

		/// <summary>
		/// Writes everything before the first frame chunk, for the frames written so far
		/// </summary>
		private void WriteHeaders()
		{
			var moviSize = 4 + _frameCount * (8 + FrameSize);
			WriteFourCC("RIFF");
			_writer.Write(4 + (8 + HDRL_SIZE) + (8 + moviSize) + (8 + 16 * _frameCount));
			WriteFourCC("AVI ");

			WriteFourCC("LIST");
			_writer.Write(HDRL_SIZE);
			WriteFourCC("hdrl");
			WriteFourCC("avih");
			_writer.Write(56);
			_writer.Write((int)Math.Round(1000000 / _frameRate)); // dwMicroSecPerFrame
			_writer.Write((int)Math.Ceiling((8 + FrameSize) * _frameRate)); // dwMaxBytesPerSec
			_writer.Write(0); // dwPaddingGranularity
			_writer.Write(0x10); // dwFlags: AVIF_HASINDEX
			_writer.Write(_frameCount); // dwTotalFrames
			_writer.Write(0); // dwInitialFrames
			_writer.Write(1); // dwStreams
			_writer.Write(8 + FrameSize); // dwSuggestedBufferSize
			_writer.Write(_width);
			_writer.Write(_height);
			_writer.Write(new byte[16]); // dwReserved

			WriteFourCC("LIST");
			_writer.Write(116);
			WriteFourCC("strl");
			WriteFourCC("strh");
			_writer.Write(56);
			WriteFourCC("vids");
			WriteFourCC("DIB ");
			_writer.Write(0); // dwFlags
			_writer.Write(0); // wPriority, wLanguage
			_writer.Write(0); // dwInitialFrames
			_writer.Write(1000); // dwScale
			_writer.Write((int)Math.Round(_frameRate * 1000)); // dwRate: dwRate / dwScale = fps
			_writer.Write(0); // dwStart
			_writer.Write(_frameCount); // dwLength
			_writer.Write(FrameSize); // dwSuggestedBufferSize
			_writer.Write(-1); // dwQuality
			_writer.Write(0); // dwSampleSize: one chunk a frame
			_writer.Write((short)0); // rcFrame
			_writer.Write((short)0);
			_writer.Write((short)_width);
			_writer.Write((short)_height);

			WriteFourCC("strf");
			_writer.Write(40);
			_writer.Write(40); // BITMAPINFOHEADER: biSize
			_writer.Write(_width);
			_writer.Write(_height); // positive: rows from the bottom up
			_writer.Write((short)1); // biPlanes
			_writer.Write((short)24); // biBitCount
			_writer.Write(0); // biCompression: BI_RGB
			_writer.Write(FrameSize); // biSizeImage
			_writer.Write(new byte[16]); // biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant

			WriteFourCC("LIST");
			_writer.Write(moviSize);
			WriteFourCC("movi");
		}

		/// <summary>
		/// Writes a four-character code
		/// </summary>
		/// <param name="code">four ASCII characters</param>
		private void WriteFourCC(string code)
		{
			_writer.Write(Encoding.ASCII.GetBytes(code));
		}
	}
}
