using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Controls;
using System.Security.Cryptography.X509Certificates;

namespace PdfApp.Views;

public partial class MainWindow : Window
{
    #region Email (Simple MAPI)

    /// <summary>
    /// Sends a file by e-mail through the program the user's mail system is set to use.
    /// </summary>
    /// <remarks>
    /// It exists only on Windows. mapi32 shows its compose window and waits for it to be closed,
    /// so the call is made on a thread of its own rather than on the UI thread.
    /// </remarks>
    [SupportedOSPlatform("windows")]
    private static class SimpleMapi
    {
        public const uint Success = 0;
        public const uint UserAbort = 1;

        private const uint LogonUi = 1; // MAPI_LOGON_UI: ask which mail profile to use.
        private const uint Dialog = 8; // MAPI_DIALOG: show the compose window.

        [DllImport("mapi32.dll", EntryPoint = "MAPISendMailW", CharSet = CharSet.Unicode)]
        private static extern uint MAPISendMailW(nint session, nint uiParam, Message message, uint flags, uint reserved);

        /// <summary>
        /// Sends to the mail client the one file, named by <paramref name="path"/>.
        /// Returns one of the <c>MAPI_…</c> result codes, or <see cref="uint.MaxValue"/> when the
        /// call could not be made at all: mapi32 not installed, or the marshalling failed.
        /// </summary>
        public static Task<uint> SendAsync(string path, string subject)
        {
            var done = new TaskCompletionSource<uint>();

            var thread = new Thread(() =>
            {
                var file = new FileDesc
                {
                    Position = uint.MaxValue, // "somewhere in the body": it is an attachment, not a paste.
                    PathName = path,
                    FileName = Path.GetFileName(path), // The name shown. The full path rides in PathName.
                };

                var desc = Marshal.AllocHGlobal(Marshal.SizeOf<FileDesc>());
                try
                {
                    Marshal.StructureToPtr(file, desc, false);

                    var message = new Message
                    {
                        Subject = subject,
                        FileCount = 1,
                        Files = desc,
                    };

                    done.SetResult(MAPISendMailW(
                        nint.Zero, nint.Zero, message, LogonUi | Dialog, 0));
                }
                catch (Exception)
                {
                    done.TrySetResult(uint.MaxValue);
                }
                finally
                {
                    Marshal.DestroyStructure<FileDesc>(desc);
                    Marshal.FreeHGlobal(desc);
                }
            })
            {
                IsBackground = true,
                Name = "Simple MAPI",
            };

            thread.SetApartmentState(ApartmentState.STA); // mapi32 is a COM-era API: STA is what it expects.
            thread.Start();

            return done.Task;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class Message
        {
            public uint Reserved;
            public string? Subject;
            public string? NoteText;
            public string? MessageType;
            public string? DateReceived;
            public string? ConversationId;
            public uint Flags;
            public nint Originator; // MapiRecipDesc*
            public uint RecipCount;
            public nint Recips; // No recipients: the user addresses it in their own mail program.
            public uint FileCount;
            public nint Files; // MapiFileDesc*
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileDesc
        {
            public uint Reserved;
            public uint Flags;
            public uint Position;
            public string PathName;
            public string FileName;
            public nint FileType;
        }
    }

    #endregion

    /// <summary>
    /// What to sign with, and how the mark left behind should look.
    /// </summary>
    private sealed record SignChoice(
        X509Certificate2 Certificate,
        string Reason,
        string Place,
        string Contact,
        SignatureLook Look,
        bool Frame,
        bool Logo);
}
