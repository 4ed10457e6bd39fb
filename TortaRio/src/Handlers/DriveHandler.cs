/*
 * Answers drive queries from a snapshot of every drive that DriveInfo reports, read once per query
 * so later formatting never touches the devices again. An empty query gives a combined total
 * followed by one summary row per drive in name order, "large" lists drives by used space from
 * most to least, and any other text picks one drive by name prefix and expands it into detail
 * rows. Rows whose Data is a ("copy", text) tuple carry the text that ExecuteAsync puts on the
 * clipboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TortaRio.SDK;
using TortaRio.Services;

namespace TortaRio.Handlers;

/// <summary>드라이브 정보 핸들러 — <c>drive</c></summary>
/// <remarks>
/// 드라이브 용량·파일 시스템·여유 공간을 조회합니다.
/// </remarks>
public class DriveHandler : IActionHandler
{
    public string Prefix => "drive";
    public PluginMetadata Metadata => new("Drive", "드라이브 정보 — 용량 · 파일시스템 · 여유공간", "1.0", "AX");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var sub = query.Trim();
        var items = new List<LauncherItem>();
        // Every branch below works on this list, in which drives that are not ready or failed to
        // read appear with zero sizes.
        var drives = GetDrives();

        if (string.IsNullOrWhiteSpace(sub))
        {
            // 전체 요약
            long totalAll = drives.Sum(d => d.TotalSize);
            // Not-ready drives hold zero in both fields, so they add nothing to the sums. Used
            // space is derived as total minus free rather than summed separately.
            long freeAll  = drives.Sum(d => d.AvailableFree);
            long usedAll  = totalAll - freeAll;
            // The count includes not-ready drives, so it can exceed the number of drives that
            // contribute to the totals.
            items.Add(new LauncherItem($"드라이브  {drives.Count}개",
                $"전체 {FormatBytes(totalAll)}  ·  사용 {FormatBytes(usedAll)}  ·  여유 {FormatBytes(freeAll)}",
                null, null, Symbol: "\uEDA2"));

            foreach (var d in drives.OrderBy(d => d.Name))
                items.Add(MakeDriveSummaryItem(d));

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // Trailing colons and slashes are stripped so "c", "C:" and "c:\" all become "C". A query
        // made only of those characters becomes empty.
        var drivePart = sub.ToUpperInvariant().TrimEnd(':', '\\', '/');

        // The input was upper-cased above, so "large" matches in any letter case.
        if (drivePart == "LARGE")
        {
            // Not-ready drives report zero used space, so they sort to the end.
            foreach (var d in drives.OrderByDescending(d => d.UsedSpace))
                items.Add(MakeDriveSummaryItem(d));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 특정 드라이브 상세
        var target = drives.FirstOrDefault(d =>
            d.Name.StartsWith(drivePart, System.StringComparison.OrdinalIgnoreCase));

        // The match is a case-insensitive prefix test on names such as "C:\". An empty drivePart
        // is a prefix of every name, so it selects the first drive in enumeration order.
        if (target == null)
        {
            items.Add(new LauncherItem("드라이브 없음", $"'{sub}' 드라이브를 찾을 수 없습니다",
                null, null, Symbol: "\uE783"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        items.AddRange(BuildDetailItems(target));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Only items built with a ("copy", string) tuple react. Rows with null Data or another
        // shape do nothing.
        if (item.Data is ("copy", string text))
        {
            // The clipboard is set through the UI dispatcher. The notification sits inside the
            // try, so it appears only after the copy succeeds, and any failure is silently
            // dropped.
            try { Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(text)); NotificationService.Notify("Drive", "클립보드에 복사했습니다."); }
            catch { }
        }
        return Task.CompletedTask;
    }

    // ─── 데이터 수집 ─────────────────────────────────────────────────────────

    private static List<DriveSnapshot> GetDrives() =>
        DriveInfo.GetDrives().Select(d =>
        {
            // Properties of a drive that is not ready cannot be read, so it gets empty strings and
            // zero sizes.
            if (!d.IsReady)
                return new DriveSnapshot(d.Name, "", "", d.DriveType, 0, 0, 0, false);
            try
            {
                // AvailableFreeSpace is the space available to the current user, so UsedSpace also
                // counts any space withheld by quotas.
                return new DriveSnapshot(
                    Name: d.Name,
                    VolumeLabel: d.VolumeLabel,
                    DriveFormat: d.DriveFormat,
                    DriveType: d.DriveType,
                    TotalSize: d.TotalSize,
                    AvailableFree: d.AvailableFreeSpace,
                    UsedSpace: d.TotalSize - d.AvailableFreeSpace,
                    IsReady: true);
            }
            catch
            {
                // If any property read throws, for example because the device vanished after the
                // IsReady check, only that drive is reported as not ready.
                return new DriveSnapshot(d.Name, "", "", d.DriveType, 0, 0, 0, false);
            }
        }).ToList();

    private static IEnumerable<LauncherItem> BuildDetailItems(DriveSnapshot d)
    {
        // The TotalSize guard keeps a zero-size drive at 0% instead of dividing by zero.
        double usagePercent = d.TotalSize > 0 ? (double)d.UsedSpace / d.TotalSize * 100 : 0;
        var bar = MakeBar(usagePercent, 20);

        var detail = $"드라이브:     {d.Name}\n" +
                     $"볼륨 레이블:  {(string.IsNullOrEmpty(d.VolumeLabel) ? "(없음)" : d.VolumeLabel)}\n" +
                     $"파일 시스템:  {d.DriveFormat}\n" +
                     $"드라이브 종류: {DriveTypeName(d.DriveType)}\n" +
                     $"전체 용량:    {FormatBytes(d.TotalSize)}\n" +
                     $"사용 중:      {FormatBytes(d.UsedSpace)} ({usagePercent:F1}%)\n" +
                     $"여유 공간:    {FormatBytes(d.AvailableFree)}";

        // The first row copies the full multi-line detail text. Each size row below copies only
        // its own formatted value, and the label rows copy nothing.
        yield return new LauncherItem(
            $"{d.Name}  {FormatBytes(d.TotalSize)}",
            $"사용 {usagePercent:F0}%  {bar}  여유 {FormatBytes(d.AvailableFree)}",
            null, ("copy", detail), Symbol: "\uEDA2");

        yield return new LauncherItem("볼륨 레이블",
            string.IsNullOrEmpty(d.VolumeLabel) ? "(없음)" : d.VolumeLabel,
            null, null, Symbol: "\uEDA2");

        yield return new LauncherItem("파일 시스템", d.DriveFormat, null, null, Symbol: "\uEDA2");
        yield return new LauncherItem("드라이브 종류", DriveTypeName(d.DriveType), null, null, Symbol: "\uEDA2");

        yield return new LauncherItem("전체 용량", FormatBytes(d.TotalSize),
            null, ("copy", FormatBytes(d.TotalSize)), Symbol: "\uEDA2");

        yield return new LauncherItem("사용 중", $"{FormatBytes(d.UsedSpace)} ({usagePercent:F1}%)",
            null, ("copy", FormatBytes(d.UsedSpace)), Symbol: "\uEDA2");

        yield return new LauncherItem("여유 공간", FormatBytes(d.AvailableFree),
            null, ("copy", FormatBytes(d.AvailableFree)), Symbol: "\uEDA2");
    }

    private static LauncherItem MakeDriveSummaryItem(DriveSnapshot d)
    {
        // A not-ready drive shows only its name and type, without a bar or sizes.
        if (!d.IsReady)
            return new LauncherItem(d.Name, "준비 안됨 (" + DriveTypeName(d.DriveType) + ")",
                null, null, Symbol: "\uEDA2");

        double pct = d.TotalSize > 0 ? (double)d.UsedSpace / d.TotalSize * 100 : 0;
        var bar = MakeBar(pct, 12);
        var label = string.IsNullOrEmpty(d.VolumeLabel) ? d.Name : $"{d.Name} ({d.VolumeLabel})";

        return new LauncherItem(label,
            $"{bar} {pct:F0}%  ·  여유 {FormatBytes(d.AvailableFree)} / {FormatBytes(d.TotalSize)}",
            null, ("copy", $"{d.Name} {FormatBytes(d.TotalSize)} 사용{pct:F0}% 여유{FormatBytes(d.AvailableFree)}"),
            Symbol: "\uEDA2");
    }

    // ─── 도우미 ───────────────────────────────────────────────────────────────

    private static string MakeBar(double percent, int width)
    {
        // The fraction is truncated, not rounded: 73.6% at width 20 gives 14.72, so 14 filled and
        // 6 empty cells. The clamp keeps values outside 0–100 within the bar.
        int filled = (int)(percent / 100.0 * width);
        filled = Math.Clamp(filled, 0, width);
        return "[" + new string('█', filled) + new string('░', width - filled) + "]";
    }

    private static string DriveTypeName(DriveType dt) => dt switch
    {
        DriveType.Fixed        => "고정 디스크",
        DriveType.Removable    => "이동식 디스크",
        DriveType.Network      => "네트워크 드라이브",
        DriveType.CDRom        => "CD/DVD",
        DriveType.Ram          => "RAM 디스크",
        DriveType.NoRootDirectory => "루트 없음",
        _                      => "알 수 없음",
    };

    private static string FormatBytes(long bytes)
    {
        // The units are binary. For example, 1,649,267,441,664 bytes is 1.5 × 1024⁴ and prints
        // "1.50 TB". The TB tier shows two decimals, GB and MB one, and KB none. Negative values
        // fall through to plain bytes.
        if (bytes >= 1024L * 1024 * 1024 * 1024)
            return $"{bytes / (1024.0 * 1024 * 1024 * 1024):F2} TB";
        if (bytes >= 1024L * 1024 * 1024)
            return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
        if (bytes >= 1024L * 1024)
            return $"{bytes / (1024.0 * 1024):F1} MB";
        if (bytes >= 1024L)
            return $"{bytes / 1024.0:F0} KB";
        return $"{bytes} B";
    }

    // ─── 내부 레코드 ─────────────────────────────────────────────────────────

    private record DriveSnapshot(
        string Name, string VolumeLabel, string DriveFormat, DriveType DriveType,
        long TotalSize, long AvailableFree, long UsedSpace, bool IsReady);
}
