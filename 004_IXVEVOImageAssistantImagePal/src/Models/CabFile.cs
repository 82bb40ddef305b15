/*
 * Extracts files from a cabinet held in a .NET Stream, optionally starting at a byte offset,
 * through the FDI functions of cabinet.dll. FDIHelper creates an FDI context whose allocation,
 * open, read, write, seek and close callbacks are managed methods. FDI "file handles" are
 * GCHandles: opening the cabinet wraps the stream in a StreamHandle, and each file FDI copies out
 * becomes an Entry whose bytes go either to a MemoryStream handed to a caller delegate or to a
 * file under a destination folder. The expected sequence is to construct, call one of the
 * ExtractFiles overloads, then Dispose to destroy the context and unpin the error record.
 */
using System;
using System.Linq;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;

namespace IXVEVO.ImageAssistant.ImagePal.Models
{
    public class CabFile : IDisposable
    {
        /// <summary>
        /// Laid out with byte packing to match FDI's error record. It stays pinned for the object's
        /// life because FDI writes error codes into it through a raw pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ERF
        {
            public Int32 erfOper;
            public Int32 erfType;
            public Int32 fError;
        }

        /// <summary>
        /// A class rather than a struct, so the marshaler passes it to the notify callback by
        /// reference. For copy notifications, cb is the file size and psz1 the file name inside the
        /// cabinet, and hf carries the handle returned earlier for that file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class FDINOTIFICATION
        {
            public Int32 cb;
            [MarshalAs(UnmanagedType.LPStr)]
            public string psz1;
            [MarshalAs(UnmanagedType.LPStr)]
            public string psz2;
            [MarshalAs(UnmanagedType.LPStr)]
            public string psz3;
            public IntPtr pv;
            public IntPtr hf;
            public UInt16 date;
            public UInt16 time;
            public UInt16 attribs;
            public UInt16 setID;
            public UInt16 iCabinet;
            public UInt16 iFolder;
            public FDIERROR fdie;
        }

        /// <summary>
        /// The numeric values come from member order starting at zero, so members must not be
        /// reordered or inserted.
        /// </summary>
        public enum FDIERROR
        {
            NONE,
            CABINET_NOT_FOUND,
            NOT_A_CABINET,
            UNKNOWN_CABINET_VERSION,
            CORRUPT_CABINET,
            ALLOC_FAIL,
            BAD_COMPR_TYPE,
            MDI_FAIL,
            TARGET_FILE,
            RESERVE_MISMATCH,
            WRONG_CABINET,
            USER_ABORT,
        }

        /// <summary>
        /// FDI passes these as raw integers and they map by position, so the order is fixed in the
        /// same way.
        /// </summary>
        enum FDINOTIFICATIONTYPE
        {
            CABINET_INFO,
            PARTIAL_FILE,
            COPY_FILE,
            CLOSE_FILE_INFO,
            NEXT_CABINET,
            ENUMERATE,
        }

        private bool _Disposed;

        private FDIHelper _FDIHelper;

        /// <summary>
        /// Pinned GCHandle to the ERF record whose address FDICreate receives. It must outlive the
        /// FDI context.
        /// </summary>
        private GCHandle _ERFHandle;

        #region DLL Imports

        [DllImport("cabinet.dll", EntryPoint = "FDICreate", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static private extern IntPtr FDICreate(IntPtr pfnalloc, IntPtr pfnfree, IntPtr pfnopen, IntPtr pfnread, IntPtr pfnwriter, IntPtr pfnclose, IntPtr pfnseek, Int32 cpuType, IntPtr perf);

        [DllImport("cabinet.dll", EntryPoint = "FDIDestroy", CallingConvention = CallingConvention.Cdecl)]
        static private extern IntPtr FDIDestroy(IntPtr hdfi);

        /// <summary>
        /// A nonzero result means the whole cabinet was processed. The cabinet name and path are
        /// passed empty because FnOpen ignores the name it is given.
        /// </summary>
        [DllImport("cabinet.dll", EntryPoint = "FDICopy", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        static private extern Int32 FDICopy(IntPtr hdfi, string pszCabinet, string pszCabPath, Int32 flags, IntPtr fnNotify, IntPtr fnDecrypt, IntPtr userData);

        #endregion


        public Stream CabStream
        {
            get;
            private set;
        }

        public long CabStreamOffset
        {
            get;
            private set;
        }

        /// <summary>
        /// The ERF is pinned before FDIHelper is built because FDICreate needs its fixed address.
        /// The stream and offset are read later, each time FDI opens the cabinet, so the stream
        /// must stay open until extraction ends.
        /// </summary>
        public CabFile(Stream cabStream, long offset = 0)
        {
            // We want our ERF structure to be pinned.
            _ERFHandle = GCHandle.Alloc(new ERF(), GCHandleType.Pinned);
            // Create necessary delegates.
            _FDIHelper = new FDIHelper(this, _ERFHandle);
            // Store our input arguments.
            CabStream = cabStream;
            CabStreamOffset = offset;
        }

        #region IDisposable

        ~CabFile()
        {
            // The finalizer path releases nothing itself. FDIHelper has its own finalizer for the
            // native context, and the pinned ERF handle is freed only through Dispose().
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                if (disposing)
                {
                    // The FDI context is destroyed before the ERF is unpinned, because the context
                    // holds the ERF's address.
                    _FDIHelper.Dispose();
                    _ERFHandle.Free();
                }

                _Disposed = true;
            }
        }
        #endregion

        /// <summary>
        /// Returns true if successful.
        /// </summary>
        /// <param name="delegateExtractedFile"></param>
        public bool ExtractFiles(ExtractedFile delegateExtractedFile)
        {
            // Each file is buffered in memory and passed to the delegate when FDI closes it, with
            // Data rewound to position 0. The entry is disposed as soon as the delegate returns,
            // so any bytes that are needed must be copied inside the callback.
            return _FDIHelper.ExtractFiles(delegateExtractedFile);
        }

        /// <summary>
        /// Returns true if successful.
        /// </summary>
        /// <param name="destFolder"></param>
        public bool ExtractFiles(string destFolder)
        {
            // Writes every file below destFolder, keeping the relative paths stored in the
            // cabinet.
            return _FDIHelper.ExtractFiles(destFolder);
        }

        /// <summary>
        /// Holds a normal GCHandle to the derived object itself. Its IntPtr is what FDI stores as a
        /// handle and passes back to the callbacks, which recover the object through
        /// GCHandle.Target.
        /// </summary>
        public abstract class HandleBase
        {
            protected GCHandle _Handle;
            public IntPtr Handle => (IntPtr)_Handle;
        }
        /// <summary>
        /// Returns a copy of the pinned record as it is at the moment of the call, not a live view.
        /// </summary>
        public ERF ErrInfo => (ERF)_ERFHandle.Target;

        /// <summary>
        /// A separate read cursor over the shared cabinet stream, relative to Offset. Each read
        /// sets the underlying stream's Position first, so several open handles do not disturb each
        /// other.
        /// </summary>
        private class StreamHandle : HandleBase
        {
            private Stream _Stream;

            public long Offset
            {
                get;
                private set;
            }

            public long Position
            {
                get;
                private set;
            }

            public StreamHandle(Stream stream, long offset)
            {
                // The handle keeps this object reachable after FnOpen returns only an IntPtr. It
                // is released in FnClose.
                _Handle = GCHandle.Alloc(this);
                _Stream = stream;
                Offset = offset;
                Position = 0;
            }

            public int Read(byte[] pv, int cb)
            {
                // Limits the read to the bytes left after Offset plus Position. For example, with
                // Length 1000, Offset 100, Position 850 and cb 256, only 50 bytes are read, and 0
                // is returned at the end.
                int count = (int)Math.Min((_Stream.Length - Position - Offset), cb);
                if (count > 0)
                {
                    _Stream.Position = Offset + Position;
                    _Stream.Read(pv, 0, count);
                    Position += count;
                }
                return count;
            }

            /// <summary>
            /// Positions are relative to Offset. For SeekOrigin.End with Length 1000, Offset 100
            /// and distance -10, Position becomes 890, which is 10 bytes before the end.
            /// </summary>
            public long Seek(int distance, SeekOrigin seektype)
            {
                switch (seektype)
                {
                    case SeekOrigin.Begin:
                        Position = distance;
                        break;
                    case SeekOrigin.Current:
                        Position += distance;
                        break;
                    default:
                        Position = _Stream.Length + distance - Offset;
                        break;
                }
                return Position;
            }
        }

        /// <summary>
        /// Owns the FDI context and the managed callbacks. Each delegate is kept in a field because
        /// a function pointer from GetFunctionPointerForDelegate does not keep its delegate alive,
        /// and native code calls these pointers for as long as the context exists.
        /// </summary>
        private class FDIHelper : IDisposable
        {
            #region FDI Delegates


            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate IntPtr FNALLOC(int cb);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate int FNCLOSE(IntPtr hf);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate IntPtr FNFDINOTIFY(FDINOTIFICATIONTYPE fdint, FDINOTIFICATION pfdin);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate void FNFREE(IntPtr pv);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            private delegate IntPtr FNOPEN(string pszFile, int oflag, int pmode);

            /// <summary>
            /// SizeParamIndex = 2 gives the array length from cb. [Out] copies the bytes filled in
            /// by FnRead back into FDI's native buffer.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate int FNREAD(IntPtr hf, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pv, int cb);

            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate int FNSEEK(IntPtr hf, int dist, SeekOrigin seektype);

            /// <summary>
            /// Here the cb bytes are copied in from FDI's buffer before FnWrite runs.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
            private delegate int FNWRITE(IntPtr hf, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pv, int cb);

            #endregion

            private FNALLOC _FnAlloc;
            private FNFREE _FnFree;
            private FNOPEN _FnOpen;
            private FNCLOSE _FnClose;
            private FNREAD _FnRead;
            private FNWRITE _FnWrite;
            private FNSEEK _FnSeek;
            private FNFDINOTIFY _FnExtractNotify;
            /// <summary>
            /// Together with _DestFolder, this selects the output mode. Each ExtractFiles overload
            /// sets one of them and clears the other.
            /// </summary>
            private ExtractedFile _ExtractedFileDelegate;

            private string _DestFolder;

            /// <summary>
            /// The native FDI context created in the constructor. It is set to zero once destroyed,
            /// so a second Dispose does not destroy it again.
            /// </summary>
            public IntPtr HFDI
            {
                get;
                private set;
            }

            private CabFile _CabFile;
            private bool _Disposed;

            public FDIHelper(CabFile cabFile, GCHandle erfHandle)
            {
                // Get our delegate pointers.
                _CabFile = cabFile;
                // Delegates are created from the instance methods, so the callbacks can reach
                // _CabFile and the current output mode.
                _FnAlloc = FnAlloc;
                _FnFree = FnFree;
                _FnOpen = FnOpen;
                _FnClose = FnClose;
                _FnRead = FnRead;
                _FnWrite = FnWrite;
                _FnSeek = FnSeek;
                _FnExtractNotify = FnNotifyExtract;

                // Get our extract HFDI.
                HFDI = FDICreate(
                    Marshal.GetFunctionPointerForDelegate(_FnAlloc),
                    Marshal.GetFunctionPointerForDelegate(_FnFree),
                    Marshal.GetFunctionPointerForDelegate(_FnOpen),
                    Marshal.GetFunctionPointerForDelegate(_FnRead),
                    Marshal.GetFunctionPointerForDelegate(_FnWrite),
                    Marshal.GetFunctionPointerForDelegate(_FnClose),
                    Marshal.GetFunctionPointerForDelegate(_FnSeek),
                    -1, // Standard cabinet file.
                    erfHandle.AddrOfPinnedObject());
            }

            #region IDisposable

            ~FDIHelper()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);

                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Unlike the other Dispose methods, the context is destroyed on both the Dispose and
            /// the finalizer paths, because it is an unmanaged resource.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!_Disposed)
                {
                    // Destroy the context.
                    if (HFDI != IntPtr.Zero)
                    {
                        FDIDestroy(HFDI);
                        HFDI = IntPtr.Zero;
                    }

                    _Disposed = true;
                }
            }

            #endregion

            /// <summary>
            /// Returns true if successful.
            /// </summary>
            /// <param name="delegateExtractedFile"></param>
            public bool ExtractFiles(ExtractedFile delegateExtractedFile)
            {
                // Clearing the folder makes FnWrite and CLOSE_FILE_INFO route data to each entry's
                // MemoryStream.
                _DestFolder = null;
                _ExtractedFileDelegate = delegateExtractedFile;
                return FDICopy(HFDI, string.Empty, string.Empty, 0, Marshal.GetFunctionPointerForDelegate(_FnExtractNotify), IntPtr.Zero, IntPtr.Zero) != 0 ? true : false;
            }

            /// <summary>
            /// Returns true if successful.
            /// </summary>
            /// <param name="destFolder"></param>
            public bool ExtractFiles(string destFolder)
            {
                // A non-empty folder makes every write and close go to disk. Passing null or ""
                // leaves no output target, because the delegate is cleared too.
                _DestFolder = destFolder;
                _ExtractedFileDelegate = null;
                return FDICopy(HFDI, string.Empty, string.Empty, 0, Marshal.GetFunctionPointerForDelegate(_FnExtractNotify), IntPtr.Zero, IntPtr.Zero) != 0 ? true : false;
            }

            /// <summary>
            /// FDI's working buffers come from the unmanaged heap and are released by FnFree, so
            /// the GC never moves them.
            /// </summary>
            private IntPtr FnAlloc(int cb)
            {
                return Marshal.AllocHGlobal(cb);
            }

            private void FnFree(IntPtr pv)
            {
                Marshal.FreeHGlobal(pv);
            }

            /// <summary>
            /// Ignores the name, flags and mode. Each call creates a new StreamHandle at position 0
            /// over the same CabStream, and FnClose frees its GCHandle.
            /// </summary>
            private IntPtr FnOpen(string pszFile, int oflag, int pmode)
            {
                var stream = new StreamHandle(_CabFile.CabStream, _CabFile.CabStreamOffset);
                return stream.Handle;
            }

            private int FnRead(IntPtr hf, byte[] pv, int cb)
            {
                var stream = (((GCHandle)hf).Target as StreamHandle);
                return stream.Read(pv, cb);
            }

            /// <summary>
            /// hf is the Entry handle returned at COPY_FILE. A negative return from a failed disk
            /// write is passed back to FDI.
            /// </summary>
            private int FnWrite(IntPtr hf, byte[] pv, int cb)
            {
                // Get our entry.
                GCHandle entryHandle = (GCHandle)hf;
                Entry entry = entryHandle.Target as Entry;
                Debug.Assert(entry != null, "Must have an entry.");

                // Write to the appropriate place.
                return string.IsNullOrEmpty(_DestFolder) ? entry.Write(pv, cb) : entry.Write(_DestFolder, pv, cb); ;
            }

            /// <summary>
            /// Used both for stream handles closed by FDI and for entry handles closed from
            /// CLOSE_FILE_INFO. After Free, the IntPtr must not be converted back to a GCHandle.
            /// </summary>
            private int FnClose(IntPtr hf)
            {
                ((GCHandle)hf).Free();
                return 0;
            }

            private int FnSeek(IntPtr hf, int dist, SeekOrigin seektype)
            {
                var stream = (((GCHandle)hf).Target as StreamHandle);
                // The 64-bit position is truncated to int, as FDI's seek callback returns int.
                return (int)stream.Seek(dist, seektype);
            }

            /// <summary>
            /// COPY_FILE returns the new entry's handle, so FDI writes that file's data into it.
            /// CLOSE_FILE_INFO finishes the entry and returns 1. Every other notification type gets
            /// IntPtr.Zero.
            /// </summary>
            private IntPtr FnNotifyExtract(FDINOTIFICATIONTYPE fdint, FDINOTIFICATION fdin)
            {
                switch (fdint)
                {
                    case FDINOTIFICATIONTYPE.COPY_FILE:
                        // A MemoryStream is created only in delegate mode. In folder mode the
                        // entry writes straight to a file.
                        return new Entry(fdin, _ExtractedFileDelegate != null).Handle;
                    case FDINOTIFICATIONTYPE.CLOSE_FILE_INFO:
                        GCHandle entryHandle = (GCHandle)fdin.hf;
                        Entry entry = entryHandle.Target as Entry;
                        Debug.Assert(entry != null, "Must have an entry.");
                        if (_ExtractedFileDelegate != null)
                        {
                            entry.Data.Position = 0;
                            _ExtractedFileDelegate(entry);
                        }

                        if (!string.IsNullOrEmpty(_DestFolder))
                        {
                            // The file stream opens lazily on the first write, so this zero-byte
                            // write makes sure empty files are still created on disk.
                            entry.Write(_DestFolder, new byte[0], 0);
                        }

                        // Disposing closes the entry's file or memory stream before its GCHandle
                        // is freed. The nonzero return reports a successful close to FDI.
                        entry.Dispose();
                        FnClose(fdin.hf);
                        return new IntPtr(1);
                }

                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// One extracted file, carrying its name, size, decoded timestamp and output stream. Its
        /// GCHandle is the handle FDI uses for writes until CLOSE_FILE_INFO.
        /// </summary>
        public class Entry : HandleBase, IDisposable
        {
            private bool _Disposed;

            private FileStream _FS;

            public string Name
            {
                get;
                private set;
            }

            public int Size
            {
                get;
                private set;
            }

            public DateTime LastWriteTime
            {
                get;
                private set;
            }

            public MemoryStream Data
            {
                get;
                private set;
            }

            public Entry(FDINOTIFICATION fdin, bool memoryStream)
            {
                _Handle = GCHandle.Alloc(this);
                Name = fdin.psz1;
                Size = fdin.cb;
                try
                {
                    // Decodes the MS-DOS packed timestamp: year is 1980 plus bits 9–15, month bits
                    // 5–8, day bits 0–4, hour bits 11–15, minute bits 5–10, and seconds are twice
                    // bits 0–4. For example, time 28079 decodes to 13:45:30. Out-of-range fields
                    // such as month 0 fall back to DateTime.MinValue.
                    LastWriteTime = new DateTime(1980 + GetMask(fdin.date, 9, 15), GetMask(fdin.date, 5, 8), GetMask(fdin.date, 0, 4),
                        GetMask(fdin.time, 11, 15), GetMask(fdin.time, 5, 10), 2 * GetMask(fdin.time, 0, 4));
                }
                catch (ArgumentOutOfRangeException)
                {
                    LastWriteTime = DateTime.MinValue;
                }
                if (memoryStream)
                {
                    Data = new MemoryStream();
                }
            }

            #region IDisposable

            ~Entry()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);

                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// The GCHandle is not freed here. FnClose frees it after disposal during
            /// CLOSE_FILE_INFO.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!_Disposed)
                {
                    if (disposing)
                    {
                        if (_FS != null)
                        {
                            _FS.Close();
                            _FS.Dispose();
                        }
                        _FS = null;
                        if (Data != null)
                        {
                            Data.Dispose();
                        }
                        Data = null;
                    }

                    _Disposed = true;
                }
            }
            #endregion

            /// <summary>
            /// Used only in delegate mode, where Data exists. It always reports all cb bytes as
            /// written.
            /// </summary>
            public int Write(byte[] pv, int cb)
            {
                Data.Write(pv, 0, cb);
                return cb;
            }

            /// <summary>
            /// Opens the target file on the first call and appends on later calls. Any exception,
            /// or a name that escapes the folder, returns -1, which FDI receives as a write
            /// failure.
            /// </summary>
            public int Write(string destFolder, byte[] pv, int cb)
            {
                // Lazily open the file to disk.
                try
                {
                    if (_FS == null)
                    {
                        // Refuse entries whose path leaves the destination folder.
                        string fullDest = Path.GetFullPath(destFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        // A leading separator is stripped so the name is treated as relative to
                        // the folder instead of as a rooted path.
                        string relativeName = Name[0] == Path.DirectorySeparatorChar ? Name.Substring(1) : Name;
                        // For example, with folder C:\out and Name "..\x.txt", the result C:\x.txt
                        // does not start with "C:\out\", so the entry is refused. _FS stays null,
                        // so every later write for that entry is refused too.
                        if (!Path.GetFullPath(Path.Combine(fullDest, relativeName)).StartsWith(fullDest, StringComparison.OrdinalIgnoreCase))
                        {
                            return -1;
                        }
                        // Local folders get the \\?\ extended-length prefix so long paths are
                        // allowed; paths already starting with \\ are used as they are.
                        // FileMode.Create overwrites any existing file.
                        FileInfo fi = new FileInfo(Path.Combine(destFolder.StartsWith("\\\\") ? Path.GetFullPath(destFolder) : "\\\\?\\" + Path.GetFullPath(destFolder), Name[0] == Path.DirectorySeparatorChar ? Name.Substring(1) : Name));
                        fi.Directory.Create();
                        _FS = new FileStream(fi.FullName, FileMode.Create);
                    }
                    _FS.Write(pv, 0, cb);
                }
                catch (Exception)
                {
                    cb = -1;
                }
                return cb;
            }

            /// <summary>
            /// Returns bits startByte through endByte, both inclusive, of value as an unsigned
            /// number with startByte as its lowest bit. For example, value 28079 with bits 5–10
            /// gives 45.
            /// </summary>
            private int GetMask(int value, byte startByte, byte endByte)
            {
                // Turn the value into a real number.
                int result = 0;
                {
                    int pow2 = 1;
                    for (byte bit = startByte; bit <= endByte; bit++)
                    {
                        if ((value & (1 << bit)) != 0)
                        {
                            result += pow2;
                        }
                        pow2 *= 2;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Callback for delegate-mode extraction. The entry and its Data are disposed once it
        /// returns.
        /// </summary>
        public delegate void ExtractedFile(CabFile.Entry entry);
    }
}
