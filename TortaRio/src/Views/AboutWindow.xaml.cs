/*
 * About dialog that fills its text and images from resources bundled with the application. On load
 * it writes a version label and a default build line, then lets an embedded JSON file override the
 * text fields and the blog link. It then loads an icon and a mascot picture, keeping the XAML
 * defaults whenever a resource is missing or fails to parse. Clicking the mascot shows it in an
 * overlay, and the blog button opens the link read from the JSON.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Text.Json;
using Path = System.IO.Path;
using File = System.IO.File;
using Stream = System.IO.Stream;
using StreamReader = System.IO.StreamReader;

namespace TortaRio.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        // Filling is deferred to Loaded so the named XAML elements exist before their text and
        // images are set.
        Loaded += OnLoaded;
        KeyDown += (_, e) => { if (e.Key == Key.Enter) Close(); };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = version != null
            ? $"v{version.Major}.{version.Minor}.{version.Build}"
            : "v1.0";

        // This default is written first so that TryLoadBranding, called next, can replace it.
        BuildInfoText.Text = "TortaRio  ·  Commander + Agent  ·  © 2026";

        TryLoadBranding(version);
        TryLoadAppIcon();
        TryLoadMascot();
    }

    /// <summary>
    /// Any missing, blank or whitespace-only key leaves the matching XAML text unchanged, and any
    /// exception keeps every default still in place.
    /// </summary>
    private void TryLoadBranding(Version? version)
    {
        try
        {
            var info = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/about.json"));
            if (info == null) return;

            using var reader = new StreamReader(info.Stream);
            var json = reader.ReadToEnd();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A missing key or a JSON null both become an empty string, so every check below
            // treats them as absent.
            static string ReadString(string key, ref JsonElement r) => r.TryGetProperty(key, out var v) ? v.GetString() ?? "" : "";

            var appName = ReadString("appName", ref root);
            var company = ReadString("companyName", ref root);
            var author = ReadString("authorName", ref root);
            var title = ReadString("authorTitle", ref root);
            var purpose = ReadString("purpose", ref root);
            var copyright = ReadString("copyright", ref root);
            var blogUrl = ReadString("blogUrl", ref root);
            if (!string.IsNullOrWhiteSpace(blogUrl)) _blogUrl = blogUrl;

            if (!string.IsNullOrWhiteSpace(appName)) AppNameText.Text = appName;
            if (!string.IsNullOrWhiteSpace(company)) CompanyNameText.Text = company;
            if (!string.IsNullOrWhiteSpace(purpose)) PurposeText.Text = purpose;
            if (!string.IsNullOrWhiteSpace(copyright))
            {
                var versionLabel = version != null ? $"v{version.Major}.{version.Minor}.{version.Build}" : "v1.0";
                BuildInfoText.Text = $"{appName}  ·  {versionLabel}  ·  Commander + Agent  ·  {copyright}";
            }
            if (!string.IsNullOrWhiteSpace(blogUrl) && BlogLinkBtn != null)
                BlogLinkBtn.Content = blogUrl;
            var contributorsStr = ReadString("contributors", ref root);
            if (!string.IsNullOrWhiteSpace(contributorsStr))
            {
                ContributorsText.Text = contributorsStr;
                // The contributors section stays hidden unless the JSON supplies text for it.
                ContributorsGrid.Visibility = Visibility.Visible;
            }
        }
        catch { /* keep defaults */ }
    }

    private void TryLoadAppIcon()
    {
        try
        {
            var info = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/icon.ico"));
            var stream = info?.Stream;
            if (stream != null)
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = stream;
                // OnLoad reads the whole stream during EndInit, and Freeze then makes the bitmap
                // immutable before it becomes the image source.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                // Decoding at a width of 176 pixels keeps memory low; the height scales to
                // preserve the aspect ratio.
                bmp.DecodePixelWidth = 176;
                bmp.EndInit();
                bmp.Freeze();
                AppIconImage.Source = bmp;
                // The fallback icon is hidden only after the embedded icon has loaded.
                FallbackIcon.Visibility = Visibility.Collapsed;
            }
        }
        catch { /* icon.ico not present → keep fallback */ }
    }
    private void TryLoadMascot()
    {
        // Candidates are tried in this order: PNG, then JPEG, then WebP.
        string[] candidates = ["mascot.png", "mascot.jpg", "mascot.webp"];
        foreach (var file in candidates)
        {
            try
            {
                var stream = System.Windows.Application.GetResourceStream(
                    new Uri($"pack://application:,,,/Assets/{file}"))?.Stream;
                // A candidate that yields no stream, or that throws while loading or decoding,
                // moves on to the next one; the first success returns.
                if (stream == null) continue;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = stream;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.DecodePixelWidth = 400;
                bmp.EndInit();
                bmp.Freeze();
                MascotImage.Source = bmp;
                return;
            }
            catch { continue; }
        }

        // Fallback: disk next to exe (for ad-hoc runs without embedded resource)
        var exeDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        foreach (var file in candidates)
        {
            var path = Path.Combine(exeDir, "Assets", file);
            if (File.Exists(path))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(path, UriKind.Absolute);
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.DecodePixelWidth = 400;
                    bmp.EndInit();
                    MascotImage.Source = bmp;
                }
                catch { continue; }
                // Reached only after a file has loaded, so the first readable file on disk wins.
                break;
            }
        }
    }

    private void ShowMascot_Click(object sender, MouseButtonEventArgs e)
    {
        // With no mascot loaded, the click does nothing and the event keeps bubbling.
        if (MascotImage.Source == null) return;
        MascotOverlayImage.Source   = MascotImage.Source;
        MascotOverlay.Visibility    = Visibility.Visible;
        // Marking the event handled stops it from reaching ancestor handlers such as
        // Window_MouseDown, which would otherwise start a drag.
        e.Handled = true;
    }

    private void HideMascot_Click(object sender, MouseButtonEventArgs e)
    {
        MascotOverlay.Visibility = Visibility.Collapsed;
        e.Handled = true;
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button held down, so it is called only then, and any remaining
        // failure is ignored.
        if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
        { try { DragMove(); } catch { } }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private string? _blogUrl;
    private void Blog_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the shell open the address in the default browser; a built-in
        // address is used when the JSON gave no blog URL.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_blogUrl ?? "https://www.blog-author.example") { UseShellExecute = true }); }
        catch { }
    }
}
