using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SystemCleaner;

/// <summary>
/// What the .NET 6+ SDK generates for Program.Main; net48 has only these two settings of it.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>
/// net48's NamedPipeServerStream constructor takes the PipeSecurity itself.
/// </summary>
static class NamedPipeServerStreamAcl
{
    public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
        PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity? pipeSecurity) =>
        new(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize, pipeSecurity);
}

static class FrameworkExtensions
{
    static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);

    extension(TextBox box)
    {
        /// <summary>
        /// On Windows the edit control's cue banner (EM_SETCUEBANNER); elsewhere the text is only
        /// kept.
        /// </summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set
            {
                Placeholders.Remove(box);
                Placeholders.Add(box, value);
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                void Apply() => SendMessage(box.Handle, 0x1501, IntPtr.Zero, value);
                if (box.IsHandleCreated) Apply(); else box.HandleCreated += (_, _) => Apply();
            }
        }
    }

    extension(Path)
    {
        /// <summary>
        /// The .NET rule: on Windows a drive root ("C:\") or two leading separators (UNC and device
        /// paths); elsewhere a leading '/'.
        /// </summary>
        public static bool IsPathFullyQualified(string path)
        {
            if (Path.DirectorySeparatorChar == '/') return path.StartsWith("/", StringComparison.Ordinal);
            static bool Separator(char c) => c is '\\' or '/';
            if (path.Length < 2) return false;
            if (Separator(path[0])) return path[1] == '?' || Separator(path[1]);
            return path.Length >= 3 && path[1] == ':' && Separator(path[2]) && char.IsLetter(path[0]) && path[0] < 128;
        }
    }
}
