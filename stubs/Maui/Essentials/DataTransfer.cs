// Stand-in: Essentials clipboard, share and phone dialer — headless replacement for MAUI, not MAUI itself.
using Microsoft.Maui.Storage;

namespace Microsoft.Maui.ApplicationModel.DataTransfer
{
    public partial interface IClipboard
    {
        bool HasText { get; }
        Task SetTextAsync(string? text);
        Task<string?> GetTextAsync();
        event EventHandler<EventArgs> ClipboardContentChanged;
    }

    public static partial class Clipboard
    {
        sealed class Impl : IClipboard
        {
            /// <summary>
            /// The text is kept only in this object, so it never reaches the system clipboard, as
            /// it would in MAUI.
            /// </summary>
            string? _text;
            public bool HasText => !string.IsNullOrEmpty(_text);
            public Task SetTextAsync(string? text)
            {
                _text = text;
                Console.WriteLine($"[clipboard] set {text}");
                ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
                return Task.CompletedTask;
            }
            public Task<string?> GetTextAsync() => Task.FromResult(_text);
            public event EventHandler<EventArgs>? ClipboardContentChanged;
        }
        public static IClipboard Default { get; } = new Impl();
        public static bool HasText => Default.HasText;
        public static Task SetTextAsync(string? text) => Default.SetTextAsync(text);
        public static Task<string?> GetTextAsync() => Default.GetTextAsync();
    }

    public abstract partial class ShareRequestBase
    {
        public string? Title { get; set; }
        public Microsoft.Maui.Graphics.Rect PresentationSourceBounds { get; set; }
    }

    public partial class ShareTextRequest : ShareRequestBase
    {
        public ShareTextRequest() { }
        public ShareTextRequest(string text) => Text = text;
        public ShareTextRequest(string text, string title) { Text = text; Title = title; }
        public string? Subject { get; set; }
        public string? Text { get; set; }
        public string? Uri { get; set; }
    }

    public partial class ShareFileRequest : ShareRequestBase
    {
        public ShareFileRequest() { }
        public ShareFileRequest(string title, ShareFile file) { Title = title; File = file; }
        public ShareFileRequest(string title, FileBase file) { Title = title; File = new ShareFile(file); }
        public ShareFile? File { get; set; }
    }

    public partial class ShareMultipleFilesRequest : ShareRequestBase
    {
        public List<ShareFile> Files { get; set; } = new();
    }

    public partial class ShareFile : FileBase
    {
        public ShareFile(string fullPath) : base(fullPath) { }
        public ShareFile(string fullPath, string contentType) : base(fullPath, contentType) { }
        public ShareFile(FileBase file) : base(file) { }
    }

    public partial interface IShare
    {
        Task RequestAsync(ShareTextRequest request);
        Task RequestAsync(ShareFileRequest request);
        Task RequestAsync(ShareMultipleFilesRequest request);
    }

    public static partial class Share
    {
        sealed class Impl : IShare
        {
            /// <summary>
            /// Each share request only prints a line, where MAUI would show the platform share
            /// sheet.
            /// </summary>
            public Task RequestAsync(ShareTextRequest r)
            {
                Console.WriteLine($"[share] text \"{r.Title}\": {r.Text} {r.Uri}".TrimEnd());
                return Task.CompletedTask;
            }
            public Task RequestAsync(ShareFileRequest r)
            {
                Console.WriteLine($"[share] file \"{r.Title}\": {r.File?.FullPath}");
                return Task.CompletedTask;
            }
            public Task RequestAsync(ShareMultipleFilesRequest r)
            {
                Console.WriteLine($"[share] files \"{r.Title}\": {string.Join(", ", r.Files.Select(f => f.FullPath))}");
                return Task.CompletedTask;
            }
        }
        public static IShare Default { get; } = new Impl();
        public static Task RequestAsync(string text) => Default.RequestAsync(new ShareTextRequest(text));
        public static Task RequestAsync(string text, string title) => Default.RequestAsync(new ShareTextRequest(text, title));
        public static Task RequestAsync(ShareTextRequest request) => Default.RequestAsync(request);
        public static Task RequestAsync(ShareFileRequest request) => Default.RequestAsync(request);
        public static Task RequestAsync(ShareMultipleFilesRequest request) => Default.RequestAsync(request);
    }
}

namespace Microsoft.Maui.ApplicationModel.Communication
{
    public partial interface IPhoneDialer
    {
        bool IsSupported { get; }
        void Open(string number);
    }

    public static partial class PhoneDialer
    {
        sealed class Impl : IPhoneDialer
        {
            /// <summary>
            /// This is always true, and Open only prints the number instead of opening the platform
            /// dialer as MAUI does.
            /// </summary>
            public bool IsSupported => true;
            public void Open(string number) => Console.WriteLine($"[phone] dial {number}");
        }
        public static IPhoneDialer Default { get; } = new Impl();
        public static void Open(string number) => Default.Open(number);
    }
}
