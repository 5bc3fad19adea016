using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace BrareLor.ExcelAddIn
{
    /// <summary>
    /// The add-in's end of the result window's "Write value to sheet": a per-user pipe on which
    /// each connection carries one value for the active cell. Values are written on Excel's UI thread.
    /// </summary>
    internal static class SheetWriteListener
    {
        private const string PipePrefix = "BrareLorPro.WriteToSheet.";

        private static CancellationTokenSource stopping;
        private static NamedPipeServerStream openPipe;

        /// <summary>Call on Excel's UI thread; the values are handed back to it.</summary>
        public static void Start()
        {
            if (stopping != null)
                return;

            stopping = new CancellationTokenSource();
            CancellationToken token = stopping.Token;
            SynchronizationContext uiContext = new WindowsFormsSynchronizationContext();
            new Thread(() => Listen(uiContext, token)) { IsBackground = true, Name = "BrareLor sheet write listener" }.Start();
        }

        public static void Stop()
        {
            if (stopping == null)
                return;

            stopping.Cancel();
            stopping = null;
            // Closing the pipe ends a wait for the next connection.
            NamedPipeServerStream pipe = Interlocked.Exchange(ref openPipe, null);
            if (pipe != null)
                pipe.Dispose();
        }

        private static void Listen(SynchronizationContext uiContext, CancellationToken token)
        {
            try
            {
                string name = PipePrefix + UserSid();
                while (!token.IsCancellationRequested)
                {
                    using (NamedPipeServerStream pipe = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        openPipe = pipe;
                        if (token.IsCancellationRequested)
                            return;

                        pipe.WaitForConnection();
                        using (StreamReader reader = new StreamReader(pipe))
                        {
                            // One connection is one value, which may itself hold line breaks;
                            // only the line break that WriteLine adds is dropped.
                            string value = reader.ReadToEnd();
                            if (value.EndsWith("\r\n", StringComparison.Ordinal))
                                value = value.Substring(0, value.Length - 2);
                            else if (value.EndsWith("\n", StringComparison.Ordinal))
                                value = value.Substring(0, value.Length - 1);
                            uiContext.Post(_ => AddInActions.WriteValueToActiveCell(value), null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Stopped, or no pipe can be opened here: the sheet simply gets no values.
                if (!token.IsCancellationRequested)
                    ShutdownTrace.Step("sheet write listener stopped: " + ex.Message);
            }
        }

        /// <summary>The same name part the result window uses: the user's SID, or "default" without one.</summary>
        private static string UserSid()
        {
            try
            {
                return WindowsIdentity.GetCurrent().User?.Value ?? "default";
            }
            catch (Exception)
            {
                return "default";
            }
        }
    }
}
