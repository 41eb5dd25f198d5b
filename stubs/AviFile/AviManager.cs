// Replacement for the AviFile library: it writes uncompressed AVI 1.0 files (24-bit DIB frames)
// with no codec and no Windows AVIFile API.
using System.Drawing;
using System.IO;

namespace AviFile
{
	/// <summary>
	/// AVI file that holds one video stream
	/// </summary>
	public class AviManager
	{
		/// <summary>Writer of the AVI file</summary>
		private readonly BinaryWriter _writer;

		/// <summary>The video stream, or null before AddVideoStream</summary>
		private VideoStream _stream;

		/// <summary>
		/// Creates the AVI file, overwriting one that exists
		/// </summary>
		/// <param name="fileName">AVI file path</param>
		/// <param name="open">true opens an existing file in the original library; the program always
		/// passes false, so this replacement always creates the file</param>
		public AviManager(string fileName, bool open)
		{
			_writer = new BinaryWriter(new FileStream(fileName, FileMode.Create));
		}

		/// <summary>
		/// Adds the video stream, with firstFrame as its first frame
		/// </summary>
		/// <param name="isCompressed">ignored: there is no codec, so frames are stored uncompressed</param>
		/// <param name="frameRate">frames per second</param>
		/// <param name="firstFrame">first frame, whose size is the stream's frame size</param>
		/// <returns>VideoStream that takes the later frames</returns>
		public VideoStream AddVideoStream(bool isCompressed, double frameRate, Bitmap firstFrame)
		{
			_stream = new VideoStream(_writer, frameRate, firstFrame.Width, firstFrame.Height);
			_stream.AddFrame(firstFrame);
			return _stream;
		}

		/// <summary>
		/// Writes the index and the final headers, and closes the file
		/// </summary>
		public void Close()
		{
			_stream?.Finish();
			_writer.Close();
		}
	}
}
