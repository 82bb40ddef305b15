/*
 * Runs the bundled ImageCapture.exe in a background worker and feeds its output back to the
 * caller, but only after a signature check on the executable passes. Constructor options become
 * command-line switches. When no output file is given, the job connects to a named pipe that the
 * child process serves and collects its Unicode lines into the builder exposed by XMLOut. Each
 * standard-output line is hex-encoded UTF-16 text: it is decoded and reported as progress, and the
 * percentage is estimated from how many lines have arrived. Failures land in LastError, and the
 * child's exit code is kept in ExitCode.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using IXVEVO.ImageAssistant.ImagePal.Resources;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
  /// <summary>
  /// A background job to work with ImageCapture
  /// </summary>
  class ImageCaptureJob : BackgroundJob
  {
    #region Const and Static

    /// <summary>
    /// The value is 4096 characters; the builder grows past that when needed.
    /// </summary>
    private const int OUT_XML_INIT_CAPACITY = 4 * 1024; // initial capacity of StringBuilder holding the output XML.
    /// <summary>
    /// DoWork turns this child exit code into an unsupported-platform error message.
    /// </summary>
    private const int EXIT_CODE_UNSUPPORTED_PLATFORM = 5;

    #endregion

    #region Variables

    /// <summary>
    /// Allocated only in pipe mode, so XMLOut stays null when an output file path is used.
    /// </summary>
    private StringBuilder _OutXML;
    private string _OutputFile;
    private bool _SkipBIOSSettings;
    private int _LangId;

    /// <summary>
    /// Counts output callbacks; it stops growing at NUM_LINES_OUTPUT_ESTIMATE - 50, which is 950.
    /// </summary>
    private int _LineOutput;
    private const int NUM_LINES_OUTPUT_ESTIMATE = 1000;

    private const double NONINTERACTIVE_STEP = 2.0;

    #endregion

    /// <summary>
    /// Stays 0 if the signature check fails or the process never starts.
    /// </summary>
    public int ExitCode
    {
      get; private set;
    }

    public ImageCaptureJob(ImagePal.Views.ProgressWindow progWnd, int langId = 0, bool skipBIOSSettings = false, string outputFile = null)
      : base(progWnd)
    {
      // The progress window must be an ImageCaptureProgressWnd, or these casts throw
      // InvalidCastException.
      _ProgressBar = ((Views.ImageCaptureProgressWnd)_ProgressWindow).progressBar;
      _TextBlockDescription = ((Views.ImageCaptureProgressWnd)_ProgressWindow).Description;

      _LangId = langId;
      _SkipBIOSSettings = skipBIOSSettings;
      _OutputFile = outputFile;

      ExitCode = 0;
    }

    protected override void DoWork(object sender, DoWorkEventArgs e)
    {
      // A null or empty output path means results come back through the pipe instead of a file.
      bool fromImagePal = string.IsNullOrEmpty(_OutputFile);

      StreamReader sr = null;

      WorkEventArgs = e;

      string oneLine;

      Process imageCaptureApp = new Process();

      imageCaptureApp.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "ImageCapture.exe";

      // perform Authenticode verification before running
      if (Utilities.IsSignedAssemblyCheck(imageCaptureApp.StartInfo.FileName))
      {
        imageCaptureApp.StartInfo.CreateNoWindow = true;
        imageCaptureApp.StartInfo.UseShellExecute = false;
        imageCaptureApp.StartInfo.RedirectStandardOutput = true;
        imageCaptureApp.StartInfo.RedirectStandardError = true;

        // Each switch ends with a space, so skip plus language 1033 plus pipe mode gives
        // "/SKIPBIOSSETTINGS /LANG:1033 /OUTHEXTSTRING /FROMIMAGEPAL".
        if (_SkipBIOSSettings)
          imageCaptureApp.StartInfo.Arguments = "/SKIPBIOSSETTINGS ";

        if (_LangId != 0)
          imageCaptureApp.StartInfo.Arguments += string.Format("/LANG:{0} ", _LangId);

        imageCaptureApp.StartInfo.Arguments += "/OUTHEXTSTRING ";
        // The file path is quoted so that a path containing spaces stays a single argument.
        imageCaptureApp.StartInfo.Arguments += fromImagePal ? "/FROMIMAGEPAL" : "\"" + _OutputFile + "\"";

        // The handler is attached before Start; lines are only delivered after
        // BeginOutputReadLine.
        imageCaptureApp.OutputDataReceived += new DataReceivedEventHandler(imageCaptureApp_OutputDataReceived);

        try
        {
          if (imageCaptureApp.Start())
          {
            if (fromImagePal)
            {
              
              // Connects after the child has started; Connect throws TimeoutException after 5000
              // ms, and the catch below stores its message.
              NamedPipeClientStream pipeClient =
                new NamedPipeClientStream(".", "HPImagePalPipe", PipeDirection.In);
              pipeClient.Connect(5000);

              sr = new StreamReader(pipeClient, Encoding.Unicode);

              _OutXML = new StringBuilder(OUT_XML_INIT_CAPACITY);
            }

            Utilities.SendNoninteractiveProgressMessage(Strings.ANALYZING_TARGET, NONINTERACTIVE_STEP);

            // Get the output and error streams
            imageCaptureApp.BeginOutputReadLine();
            // No error handler is attached, so standard-error lines are read and dropped.
            imageCaptureApp.BeginErrorReadLine();

            int nonInteractiveMessageCount = 0;
            Stopwatch nonInteractiveStopWatch = new Stopwatch();
            nonInteractiveStopWatch.Start();

            // Polls until the child exits, interleaving cancellation checks, timed messages and
            // pipe reads.
            while (!imageCaptureApp.HasExited)
            {
              if (CancellationPending)
              {
                // The child is killed and the job marked cancelled; because Cancel is set, the
                // pipe drain below is skipped.
                imageCaptureApp.Kill();
                WorkEventArgs.Cancel = true;
                break;
              }
              else
              {
                // send up to 8 messages, at most one every half second
                if (nonInteractiveMessageCount < 8)
                {
                  // The stopwatch restarts after each message, so eight messages take at least
                  // four seconds.
                  if (nonInteractiveStopWatch.ElapsedMilliseconds > 500)
                  {
                    Utilities.SendNoninteractiveProgressMessage(Strings.ANALYZING_TARGET, NONINTERACTIVE_STEP);
                    nonInteractiveStopWatch.Reset();
                    nonInteractiveStopWatch.Start();
                    nonInteractiveMessageCount++;
                  }
                }

                if (sr != null)
                {
                  // ReadLine waits for a full line and returns null once the pipe closes; null and
                  // empty lines are not stored.
                  oneLine = sr.ReadLine();

                  if (!string.IsNullOrEmpty(oneLine))
                    _OutXML.AppendLine(oneLine);
                }
              }
            }

            Utilities.SendNoninteractiveProgressMessage(Strings.TARGET_ANALYZED, NONINTERACTIVE_STEP);

            if (sr != null)
            {
              if (!WorkEventArgs.Cancel)
              {
                // Once the child has exited, lines still buffered in the pipe are read until it
                // ends.
                while ((oneLine = sr.ReadLine()) != null)
                {
                  if (!string.IsNullOrEmpty(oneLine))
                    _OutXML.AppendLine(oneLine);
                }
              }

              sr.Close();
              sr.Dispose();
              sr = null;
            }

            ExitCode = imageCaptureApp.ExitCode;

            // Progress reaches 100% before the exit code is checked, including on an unsupported
            // platform.
            ReportProgress(100, Strings.COMPLETED);

            // The catch below takes this exception, so its text becomes LastError.
            if (ExitCode == EXIT_CODE_UNSUPPORTED_PLATFORM)
              throw new Exception(Strings.APP_MSG_UNSUPPORTED_PLATFORM);
          }
        }
        catch (Exception ex)
        {
          LastError = ex.Message;
        }
      }
      else
      {
        LastError = String.Format("{0}\n\n{1}", Strings.ERR_AUTHENTICODE_CHECK_FAILED, imageCaptureApp.StartInfo.FileName);
      }

      imageCaptureApp.Dispose();
      imageCaptureApp = null;
    }

    /// <summary>
    /// The + rejects an empty string, and \Z also accepts a single trailing newline.
    /// </summary>
    public static bool IsStringHexFormat(string data)
    {
      return System.Text.RegularExpressions.Regex.IsMatch(data, @"\A[0-9a-fA-F]+\Z");
    }

    /// <summary>
    /// Null or empty input gives an empty array. Hex input is paired into bytes, so "4100" becomes
    /// {0x41, 0x00}, which Encoding.Unicode decodes as "A".
    /// </summary>
    public static byte[] StringToByteArray(string hex)
    {
      if (hex.IsNotNullOrEmpty())
      {
        if (!IsStringHexFormat(hex))
        {
          return hex.ToByteArray();
        }
        else
        {
          return Enumerable.Range(0, hex.Length)
                           .Where(x => x % 2 == 0)
                           .Select(x => Convert.ToByte(hex.Substring(x, 2) , 16))
                           .ToArray();
        }
      }

      return new byte[0];
    }

    private void imageCaptureApp_OutputDataReceived(object sender, DataReceivedEventArgs e)
    {
      if (!string.IsNullOrEmpty(e.Data))
      {
        // The first three callbacks (counter 0 to 2) report nothing, even when they carry data.
        if (_LineOutput > 2)
        {
          byte[] tempBytes = StringToByteArray(e.Data.Trim());
          string msg = Encoding.Unicode.GetString(tempBytes);

          // report progress using the Data Received progress message
          ReportProgress((int)(_LineOutput * 100.0 / NUM_LINES_OUTPUT_ESTIMATE), msg);
        }
      }

      // The counter advances even for empty data, so blank lines still move progress forward.
      if (_LineOutput < NUM_LINES_OUTPUT_ESTIMATE - 50)
      {
        _LineOutput++; // we expect only about NUM_LINES_OUTPUT_ESTIMATE lines of output
      }
    }

        /// <summary>
        /// Filled only in pipe mode, after DoWork has run.
        /// </summary>
        public StringBuilder XMLOut
        {
            get { return _OutXML; }
        }
    }
}
