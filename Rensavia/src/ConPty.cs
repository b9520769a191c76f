using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Rensavia
{
    /// <summary>
    /// A Windows pseudo console with one child process in it: what the child writes arrives as
    /// Output, what is written here reaches it as typed input.
    /// </summary>
    public sealed class ConPty : IDisposable
    {
        /// <summary>Raised on a reader thread as the child writes.</summary>
        public event Action<byte[], int> Output;
        /// <summary>Raised once, on a waiter thread, when the child has ended and its last
        /// output has been raised.</summary>
        public event Action<int> Exited;

        IntPtr console, process;
        FileStream input, output;
        Thread reader;
        // Guards the console handle, which the waiter thread closes too.
        readonly object gate = new object();
        volatile bool disposed;

        const int EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
        const int STARTF_USESTDHANDLES = 0x00000100;
        static readonly IntPtr PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = (IntPtr)0x00020016;

        [StructLayout(LayoutKind.Sequential)]
        struct COORD { public short X, Y; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct STARTUPINFOEX { public STARTUPINFO StartupInfo; public IntPtr lpAttributeList; }

        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CreatePipe(out IntPtr read, out IntPtr write, IntPtr attributes, int size);
        [DllImport("kernel32.dll")]
        static extern int CreatePseudoConsole(COORD size, IntPtr input, IntPtr output, int flags, out IntPtr console);
        [DllImport("kernel32.dll")]
        static extern int ResizePseudoConsole(IntPtr console, COORD size);
        [DllImport("kernel32.dll")]
        static extern void ClosePseudoConsole(IntPtr console);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool UpdateProcThreadAttribute(IntPtr list, int flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returnSize);
        [DllImport("kernel32.dll")]
        static extern void DeleteProcThreadAttributeList(IntPtr list);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CreateProcessW(string application, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes,
            bool inheritHandles, int flags, IntPtr environment, string directory, ref STARTUPINFOEX startup, out PROCESS_INFORMATION info);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern int WaitForSingleObject(IntPtr handle, int milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetExitCodeProcess(IntPtr process, out int code);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool TerminateProcess(IntPtr process, int code);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr handle);

        static COORD Size(int cols, int rows) { return new COORD { X = (short)Math.Max(1, cols), Y = (short)Math.Max(1, rows) }; }

        public void Start(string commandLine, string workingDirectory, int cols, int rows)
        {
            IntPtr inRead, inWrite, outRead, outWrite;
            if (!CreatePipe(out inRead, out inWrite, IntPtr.Zero, 0)) throw new Win32Exception();
            if (!CreatePipe(out outRead, out outWrite, IntPtr.Zero, 0)) { CloseHandle(inRead); CloseHandle(inWrite); throw new Win32Exception(); }
            input = new FileStream(new SafeFileHandle(inWrite, true), FileAccess.Write, 1);
            output = new FileStream(new SafeFileHandle(outRead, true), FileAccess.Read, 1);
            int hr = CreatePseudoConsole(Size(cols, rows), inRead, outWrite, 0, out console);
            // The console keeps its own copies of its ends of the pipes.
            CloseHandle(inRead);
            CloseHandle(outWrite);
            if (hr != 0) { console = IntPtr.Zero; Marshal.ThrowExceptionForHR(hr); }

            var si = new STARTUPINFOEX();
            si.StartupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFOEX));
            // No standard handles of ours: the child must use the pseudo console.
            si.StartupInfo.dwFlags = STARTF_USESTDHANDLES;
            IntPtr size = IntPtr.Zero;
            InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
            si.lpAttributeList = Marshal.AllocHGlobal(size);
            try
            {
                if (!InitializeProcThreadAttributeList(si.lpAttributeList, 1, 0, ref size)) throw new Win32Exception();
                try
                {
                    if (!UpdateProcThreadAttribute(si.lpAttributeList, 0, PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE, console, (IntPtr)IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
                        throw new Win32Exception();
                    PROCESS_INFORMATION pi;
                    if (!CreateProcessW(null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, false, EXTENDED_STARTUPINFO_PRESENT,
                            IntPtr.Zero, workingDirectory, ref si, out pi))
                        throw new Win32Exception();
                    process = pi.hProcess;
                    CloseHandle(pi.hThread);
                }
                finally { DeleteProcThreadAttributeList(si.lpAttributeList); }
            }
            finally { Marshal.FreeHGlobal(si.lpAttributeList); }

            reader = new Thread(Read) { IsBackground = true, Name = "ConPty output" };
            reader.Start();
            new Thread(Wait) { IsBackground = true, Name = "ConPty exit" }.Start();
        }

        // Reads to the end, after Dispose too: until Windows 11 24H2, ClosePseudoConsole waits
        // until the console's last output has been read.
        void Read()
        {
            var buf = new byte[8192];
            try
            {
                int n;
                while ((n = output.Read(buf, 0, buf.Length)) > 0)
                {
                    if (disposed) continue;
                    var h = Output;
                    if (h != null) h(buf, n);
                }
            }
            // A broken pipe ends the output as well.
            catch (IOException) { }
            finally { output.Dispose(); }
        }

        void Wait()
        {
            IntPtr p = process;
            WaitForSingleObject(p, -1);
            int code;
            if (!GetExitCodeProcess(p, out code)) code = -1;
            // The handle is this thread's to close, once nothing can wait on it any more.
            process = IntPtr.Zero;
            CloseHandle(p);
            // The console's output ends only when it is closed; Exited comes after its last frame.
            CloseConsole();
            reader.Join();
            if (disposed) return;
            var h = Exited;
            if (h != null) h(code);
        }

        /// <summary>Sends text to the child as UTF-8, as if typed.</summary>
        public void Write(string text)
        {
            if (disposed || input == null) return;
            byte[] b = Encoding.UTF8.GetBytes(text);
            try { input.Write(b, 0, b.Length); input.Flush(); }
            // A child that has just ended closes the pipe; Exited reports that.
            catch (IOException) { }
        }

        public void Resize(int cols, int rows)
        {
            lock (gate)
            {
                if (!disposed && console != IntPtr.Zero) ResizePseudoConsole(console, Size(cols, rows));
            }
        }

        // A disconnect asked for is an ordinary end, so the child ends with code 0.
        public void Kill()
        {
            if (!disposed && process != IntPtr.Zero) TerminateProcess(process, 0);
        }

        void CloseConsole()
        {
            lock (gate)
            {
                if (console != IntPtr.Zero) { ClosePseudoConsole(console); console = IntPtr.Zero; }
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // The reader drains the console's output to its end and then closes the pipe.
            CloseConsole();
            if (input != null) input.Dispose();
            if (reader == null && output != null) output.Dispose();
        }
    }
}
