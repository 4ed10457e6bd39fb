/*
 * Serves queries under the "xml" prefix. GetItemsAsync reads the first word as a subcommand
 * (compact/minify, validate, xpath, attr). Otherwise it treats the text as inline XML when it
 * starts with '<', and falls back to the clipboard when it does not. Each path parses the XML with
 * XmlDocument or XPathDocument and turns the outcome into launcher items, so parse failures show
 * up as error items rather than exceptions. Copyable items carry a ("copy", text) tuple in Data,
 * which ExecuteAsync matches to put that text on the clipboard. Clipboard reads and writes both go
 * through the WPF application dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.XPath;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>XML 도구: xml &lt;xml&gt;(포맷), xml compact(압축), xml validate(검증), xml xpath &lt;path&gt;, xml attr(속성 추출) — 클립보드 또는 인라인 XML 처리.</summary>
public class XmlHandler : IActionHandler
{
    public string Prefix => "xml";
    public PluginMetadata Metadata => new("XML", "XML 포맷터 · 압축 · 검증 · XPath 쿼리", "1.0", "AX", null);

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, System.Threading.CancellationToken ct)
    {
        var q = query.Trim();
        var items = new List<LauncherItem>();

        if (string.IsNullOrWhiteSpace(q))
        {
            var clip = GetClipboard();
            // With an empty query, the clipboard is processed only when its first non-whitespace
            // character is '<'; any other clipboard content shows the help and sample-command
            // items instead.
            if (!string.IsNullOrWhiteSpace(clip) && clip.TrimStart().StartsWith('<'))
                items.AddRange(BuildXmlItems(clip, "클립보드"));
            else
            {
                items.Add(new LauncherItem("XML 도구", "예: xml <root>…  /  xml compact  /  xml xpath //path  /  xml validate", null, null, null, "\uE943"));
                items.Add(new LauncherItem("xml compact",  "XML 압축 (공백 제거)",  null, null, null, "\uE943"));
                items.Add(new LauncherItem("xml validate", "XML 유효성 검증",       null, null, null, "\uE943"));
                items.Add(new LauncherItem("xml xpath //", "XPath 쿼리",             null, null, null, "\uE943"));
                items.Add(new LauncherItem("xml attr",     "속성 목록 추출",          null, null, null, "\uE943"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // xml xpath <path>
        var parts = q.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // The split yields at most two parts, so an XPath expression containing spaces stays whole
        // in parts[1]: "xpath //a[@b = 'c']" gives ["xpath", "//a[@b = 'c']"]. Because q is
        // non-empty after trimming, parts[0] always exists.
        var sub = parts[0].ToLowerInvariant();

        if (sub == "compact" || sub == "minify")
        {
            var xml = GetClipboard();
            // An empty clipboard makes LoadXml throw inside TryMinify, so it lands in the
            // parse-error item. A successful result is previewed as its first 80 characters plus
            // an ellipsis.
            if (TryMinify(xml, out var mini))
                items.Add(new LauncherItem(mini.Length > 80 ? mini[..80] + "…" : mini,
                    $"압축됨  {xml.Length} → {mini.Length} 글자  · Enter 복사", null,
                    ("copy", mini), null, "\uE943"));
            else
                items.Add(new LauncherItem("XML 파싱 오류", "클립보드에 유효한 XML이 없습니다", null, null, null, "\uE783"));
        }
        else if (sub == "validate")
        {
            var xml = GetClipboard();
            if (string.IsNullOrWhiteSpace(xml))
                items.Add(new LauncherItem("클립보드 비어 있음", "XML을 클립보드에 복사 후 시도하세요", null, null, null, "\uE783"));
            else
            {
                // This is a well-formedness check only; no schema is involved. The error text
                // already carries the line and column.
                var (valid, error) = ValidateXml(xml);
                items.Add(valid
                    ? new LauncherItem("✔ 유효한 XML", $"{xml.Length:N0}자  · 잘 형식화된 XML입니다", null, null, null, "\uE73E")
                    : new LauncherItem("✘ XML 오류", error ?? "알 수 없는 오류", null, null, null, "\uE783"));
            }
        }
        else if (sub == "xpath")
        {
            var xpath = parts.Length > 1 ? parts[1].Trim() : "";
            if (string.IsNullOrWhiteSpace(xpath))
                items.Add(new LauncherItem("XPath 식을 입력하세요", "예: xml xpath //item/title", null, null, null, "\uE783"));
            else
            {
                var xml = GetClipboard();
                items.AddRange(RunXPath(xml, xpath));
            }
        }
        else if (sub == "attr")
        {
            var xml = GetClipboard();
            items.AddRange(ExtractAttributes(xml));
        }
        else
        {
            // 인라인 XML
            var xml = q.TrimStart().StartsWith('<') ? q : GetClipboard();
            // The '<' test picks both the source text and its label: "xml <a/>" formats the query
            // itself as "입력", while an unrecognised word such as "xml foo" formats the clipboard
            // instead.
            items.AddRange(BuildXmlItems(xml, q.TrimStart().StartsWith('<') ? "입력" : "클립보드"));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only items whose Data is a two-element tuple tagged "copy" with a string payload do
        // anything; every other item completes without action.
        if (item.Data is ("copy", string text))
        {
            try
            {
                // Dispatcher.Invoke runs the clipboard write synchronously on the UI thread. Any
                // failure there, including a locked clipboard, is reported through the failure
                // notification.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    System.Windows.Clipboard.SetText(text));
                NotificationService.Notify("XML", "클립보드에 복사했습니다.");
            }
            catch { NotificationService.Notify("XML", "클립보드에 복사하지 못했습니다."); }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// As an iterator, nothing here runs until AddRange enumerates it. Empty input yields a single
    /// "XML 없음" item, and unparseable input yields a single error item.
    /// </summary>
    private static IEnumerable<LauncherItem> BuildXmlItems(string xml, string source)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            yield return new LauncherItem("XML 없음", "클립보드에 XML을 복사해주세요", null, null, null, "\uE783");
            yield break;
        }

        // Formatting gates the other items, and each helper below reparses the same string on its
        // own. The preview is the first 100 characters with newlines turned into spaces, so it
        // fits on one line.
        if (TryFormat(xml, out var formatted))
        {
            var snippet = formatted.Length > 100 ? formatted[..100].Replace("\n", " ") + "…" : formatted.Replace("\n", " ");
            yield return new LauncherItem(
                $"포맷된 XML ({source})",
                snippet, null,
                ("copy", formatted), null, "\uE943");

            // 루트 요소
            if (TryGetRootElement(xml, out var root))
                yield return new LauncherItem($"루트 요소", $"<{root}>", null, ("copy", root), null, "\uE943");

            // 노드 수
            var count = CountElements(xml);
            // CountElements returns 0 on a parse failure, but here the XML has already parsed
            // successfully in TryFormat.
            yield return new LauncherItem($"요소 수", $"{count:N0}개 요소", null, null, null, "\uE943");

            if (TryMinify(xml, out var mini))
            {
                yield return new LauncherItem($"압축 XML", $"{xml.Length:N0} → {mini.Length:N0} 글자", null,
                    ("copy", mini), null, "\uE943");
            }
        }
        else
        {
            yield return new LauncherItem("XML 파싱 오류", "유효한 XML을 입력해주세요", null, null, null, "\uE783");
        }
    }

    private static IEnumerable<LauncherItem> RunXPath(string xml, string xpath)
    {
        if (string.IsNullOrWhiteSpace(xml))
            return [new LauncherItem("XML 없음", "클립보드에 XML을 복사해주세요", null, null, null, "\uE783")];

        XPathDocument doc;
        // Any parse exception is reported with its message. Only XPathException is caught for the
        // expression, so other exception types from Select are not converted into items.
        try   { doc = new XPathDocument(new StringReader(xml)); }
        catch (Exception ex) { return [new LauncherItem("XML 파싱 오류", ex.Message, null, null, null, "\uE783")]; }

        XPathNodeIterator iter;
        try   { iter = doc.CreateNavigator().Select(xpath); }
        catch (XPathException ex) { return [new LauncherItem("XPath 오류", ex.Message, null, null, null, "\uE783")]; }

        var results = new List<string>();
        // Collects the OuterXml of at most 20 matched nodes in document order.
        while (iter.MoveNext() && results.Count < 20)
            results.Add(iter.Current!.OuterXml);

        if (results.Count == 0)
            return [new LauncherItem("결과 없음", $"XPath '{xpath}' — 일치하는 노드 없음", null, null, null, "\uE946")];

        var items = new List<LauncherItem>();
        var all = string.Join("\n", results);
        // The summary item copies all collected results joined by newlines, while the list below
        // shows only the first 10, each truncated to 80 characters for display but copied in full.
        items.Add(new LauncherItem($"XPath 결과  {results.Count}개",
            results[0].Length > 80 ? results[0][..80] + "…" : results[0],
            null, ("copy", all), null, "\uE943"));

        foreach (var r in results.Take(10))
        {
            var snippet = r.Length > 80 ? r[..80] + "…" : r;
            items.Add(new LauncherItem(snippet, "Enter 복사", null, ("copy", r), null, "\uE943"));
        }
        return items;
    }

    private static IEnumerable<LauncherItem> ExtractAttributes(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
            return [new LauncherItem("XML 없음", "클립보드에 XML을 복사해주세요", null, null, null, "\uE783")];

        try
        {
            var doc  = new XmlDocument();
            doc.LoadXml(xml);
            var attrs = new List<(string elem, string attr, string val)>();
            foreach (XmlNode node in doc.SelectNodes("//*")!)
            {
                if (node.Attributes == null) continue;
                foreach (XmlAttribute attr in node.Attributes)
                    attrs.Add((node.Name, attr.Name, attr.Value));
            }
            if (attrs.Count == 0)
                return [new LauncherItem("속성 없음", "XML에 속성(attribute)이 없습니다", null, null, null, "\uE946")];

            var items = new List<LauncherItem>();
            // The summary item copies every attribute as lines shaped "item@id=3". Only the first
            // 15 get their own item, each copying just the value.
            items.Add(new LauncherItem($"속성 {attrs.Count}개", "전체 복사: Enter",
                null, ("copy", string.Join("\n", attrs.Select(a => $"{a.elem}@{a.attr}={a.val}"))), null, "\uE943"));
            items.AddRange(attrs.Take(15).Select(a =>
                new LauncherItem($"{a.elem}@{a.attr}", a.val, null, ("copy", a.val), null, "\uE943")));
            return items;
        }
        catch (Exception ex)
        {
            return [new LauncherItem("XML 오류", ex.Message, null, null, null, "\uE783")];
        }
    }

    private static bool TryFormat(string xml, out string result)
    {
        result = "";
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            // The using declarations dispose xw before sw at the end of the scope. Flush must run
            // before sw.ToString(), or text still buffered in the writer would be missing from the
            // result.
            using var sw = new StringWriter();
            // Two-space indentation with "\n" line breaks. The preview in BuildXmlItems relies on
            // "\n" when it flattens the output.
            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                NewLineChars = "\n",
            };
            using var xw = XmlWriter.Create(sw, settings);
            doc.WriteTo(xw);
            xw.Flush();
            result = sw.ToString();
            return true;
        }
        catch { return false; }
    }

    private static bool TryMinify(string xml, out string result)
    {
        result = "";
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            using var sw = new StringWriter();
            // LoadXml without PreserveWhitespace drops whitespace-only text between elements,
            // which is what strips indentation: the newline-and-space runs in "<a>\n  <b/>\n</a>"
            // disappear. NewLineHandling.None leaves newlines inside real text content untouched.
            var settings = new XmlWriterSettings { Indent = false, NewLineHandling = NewLineHandling.None };
            using var xw = XmlWriter.Create(sw, settings);
            doc.WriteTo(xw);
            xw.Flush();
            result = sw.ToString();
            return true;
        }
        catch { return false; }
    }

    private static (bool valid, string? error) ValidateXml(string xml)
    {
        // Only XmlException is caught; the message is prefixed with its one-based line and column,
        // e.g. "줄 3, 열 5: …".
        try { new XmlDocument().LoadXml(xml); return (true, null); }
        catch (XmlException ex) { return (false, $"줄 {ex.LineNumber}, 열 {ex.LinePosition}: {ex.Message}"); }
    }

    private static bool TryGetRootElement(string xml, out string root)
    {
        root = "";
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            // The name includes any namespace prefix, e.g. "ns:root". A document without a root
            // element returns false.
            root = doc.DocumentElement?.Name ?? "";
            return !string.IsNullOrEmpty(root);
        }
        catch { return false; }
    }

    private static int CountElements(string xml)
    {
        try
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            // Counts every element including the root, so "<a><b/><b/></a>" gives 3.
            return doc.SelectNodes("//*")?.Count ?? 0;
        }
        catch { return 0; }
    }

    private static string GetClipboard()
    {
        try
        {
            // Any failure, including no running WPF application or a clipboard held by another
            // process, yields "", which every caller treats as "no XML".
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
                System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : "");
        }
        catch { return ""; }
    }
}
