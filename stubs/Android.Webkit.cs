// Stand-in for Mono.Android's Android.Webkit: a WebView that keeps its clients and settings and
// loads addresses through its WebViewClient, the chrome client's callbacks with the requests the
// page makes, and URLUtil.
using Android.Content;
using Android.OS;

namespace Android.Webkit
{
    public class WebSettings : Java.Lang.Object
    {
        bool multipleWindows;

        public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
        public bool MediaPlaybackRequiresUserGesture { get; set; } = true;

        public void SetSupportMultipleWindows(bool support) => multipleWindows = support;

        public bool SupportMultipleWindows() => multipleWindows;
    }

    public class WebView(Context context) : Java.Lang.Object
    {
        public Context Context => context;
        public WebSettings Settings { get; } = new();
        public string? Url { get; private set; }
        public bool IsDestroyed { get; private set; }
        public WebChromeClient? WebChromeClient { get; private set; }
        public WebViewClient? WebViewClient { get; private set; }
        public IDownloadListener? DownloadListener { get; private set; }

        public void SetWebChromeClient(WebChromeClient? client) => WebChromeClient = client;
        public void SetWebViewClient(WebViewClient client) => WebViewClient = client;
        public void SetDownloadListener(IDownloadListener? listener) => DownloadListener = listener;

        public Android.Print.PrintDocumentAdapter? CreatePrintDocumentAdapter(string documentName) => new(documentName);

        /// <summary>Goes to <paramref name="url"/> unless the WebViewClient takes the address over.</summary>
        public void LoadUrl(string url)
        {
            if (WebViewClient?.ShouldOverrideUrlLoading(this, new ResourceRequest(Android.Net.Uri.Parse(url))) != true)
            {
                Url = url;
            }
        }

        public void Destroy() => IsDestroyed = true;

        public class WebViewTransport : Java.Lang.Object
        {
            public WebView? WebView { get; set; }
        }

        sealed class ResourceRequest(Android.Net.Uri url) : Java.Lang.Object, IWebResourceRequest
        {
            public Android.Net.Uri? Url => url;
        }
    }

    public interface IWebResourceRequest
    {
        Android.Net.Uri? Url { get; }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView? view, IWebResourceRequest? request) => false;
    }

    /// <summary>Takes the files the page's file input gets (null: none).</summary>
    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object[]? value);
    }

    public interface IDownloadListener
    {
        void OnDownloadStart(string? url, string? userAgent, string? contentDisposition, string? mimetype, long contentLength);
    }

    public enum ChromeFileChooserMode
    {
        Open = 0,
        OpenMultiple = 1
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual bool OnShowFileChooser(WebView? webView, IValueCallback? filePathCallback, FileChooserParams? fileChooserParams) => false;

        public virtual void OnPermissionRequest(PermissionRequest? request) => request?.Deny();

        public virtual void OnPermissionRequestCanceled(PermissionRequest? request)
        {
        }

        public virtual bool OnCreateWindow(WebView? view, bool isDialog, bool isUserGesture, Message? resultMsg) => false;

        /// <summary>What the page's file input asks for.</summary>
        public class FileChooserParams(string[]? acceptTypes, ChromeFileChooserMode mode, bool captureEnabled) : Java.Lang.Object
        {
            public ChromeFileChooserMode Mode => mode;
            public bool IsCaptureEnabled => captureEnabled;

            public string[]? GetAcceptTypes() => acceptTypes;

            /// <summary>A GET_CONTENT intent for the accepted type, or any type when the page names several.</summary>
            public Intent CreateIntent() =>
                new Intent(Intent.ActionGetContent).SetType(acceptTypes is [var one] && one.Contains('/') ? one : "*/*");

            /// <summary>The files a chooser picked: its data and clip data when it answered OK, else null.</summary>
            public static Android.Net.Uri[]? ParseResult(int resultCode, Intent? data)
            {
                if (resultCode != (int)Android.App.Result.Ok || data is null)
                {
                    return null;
                }

                var clip = data.ClipData;
                Android.Net.Uri?[] picked = [data.Data, .. Enumerable.Range(0, clip?.ItemCount ?? 0).Select(index => clip!.GetItemAt(index)?.Uri)];
                return picked.OfType<Android.Net.Uri>().ToArray() is { Length: > 0 } uris ? uris : null;
            }
        }
    }

    /// <summary>A page's request for the camera or microphone; keeps what it was granted or that it was denied.</summary>
    public class PermissionRequest(Android.Net.Uri origin, string[] resources) : Java.Lang.Object
    {
        public const string ResourceVideoCapture = "android.webkit.resource.VIDEO_CAPTURE";
        public const string ResourceAudioCapture = "android.webkit.resource.AUDIO_CAPTURE";

        public Android.Net.Uri? Origin => origin;
        public string[]? Granted { get; private set; }
        public bool Denied { get; private set; }

        public string[]? GetResources() => resources;

        public void Grant(string[]? granted) => Granted = granted;

        public void Deny() => Denied = true;
    }

    public static class URLUtil
    {
        /// <summary>The address's last segment, else "downloadfile" with the type's subtype as extension.</summary>
        public static string? GuessFileName(string? url, string? contentDisposition, string? mimeType)
        {
            var name = Uri.TryCreate(url, UriKind.Absolute, out var address) ? Path.GetFileName(address.AbsolutePath) : null;
            return string.IsNullOrEmpty(name) ? "downloadfile." + (mimeType?.Split('/') is [_, var subtype] ? subtype : "bin") : name;
        }
    }
}
