using System.IO;
using System.Text;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
  /// <summary>
  /// Defines class DownloadItem
  /// </summary>
  public class DownloadItem : MemoryStream
  {
    #region Properties

    /// <summary>
    /// last error message
    /// </summary>
    public string LastError;

    #endregion Properties

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="DownloadItem"/> class.
    /// </summary>
    public DownloadItem()
      : base()
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="DownloadItem"/> class.
    /// </summary>
    /// <param name="capacity">The capacity<see cref="int"/></param>
    public DownloadItem(int capacity)
      : base(capacity)
    { }

    #endregion Constructor

    #region Methods

    /// <summary>
    /// get file lines
    /// </summary>
    /// <param name="sb">The sb<see cref="StringBuilder"/></param>
    public void ToString(StringBuilder sb)
    {
      // Reads from the start and restores Position afterwards. Each line ends with
      // Environment.NewLine, so an empty stream still adds one line break.
      long position = Position;
      Position = 0;

      // The reader is not disposed, because disposing it would close this stream.
      StreamReader sr = new StreamReader(this);
      do
      {
        sb.AppendLine(sr.ReadLine());
      } while (!sr.EndOfStream);

      Position = position;
    }

    /// <summary>
    /// we may not split lines exactly
    /// </summary>
    /// <returns></returns>
    public new string ToString()
    {
      // This hides Object.ToString; calls made through a Stream or object reference do not reach
      // it.
      StringBuilder sb = new StringBuilder();
      ToString(sb);

      return sb.ToString();
    }

    /// <summary>
    /// clone the current obj
    /// </summary>
    /// <returns></returns>
    public DownloadItem Clone()
    {
      DownloadItem clone = new DownloadItem(Capacity);

      long position = Position;
      // CopyTo copies from the current position, so the source is rewound first and both positions
      // are set back afterwards.
      Position = 0;
      CopyTo(clone); // write from beginning

      clone.LastError = LastError;

      Position = position;
      clone.Position = position;

      return clone;
    }

    #endregion Methods
  }
}
