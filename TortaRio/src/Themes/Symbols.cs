/*
 * Holds string constants, each a single private-use Unicode character, that UI code sets as glyph
 * text for launcher results, file-type badges, status and action buttons, and system or tool
 * commands. Nothing here runs or keeps state. A value draws as an icon only when the element
 * showing it uses the icon font named below; in any other font it shows as a missing-glyph box.
 * Many names share one code point, so callers cannot tell those icons apart by comparing strings.
 * The values are const, so they are inlined where used, and a change appears only after the using
 * code is rebuilt.
 */
namespace TortaRio.Themes;

/// <summary>Segoe MDL2 Assets 아이콘 코드 상수.</summary>
internal static class Symbols
{
    // ── 런처·UI 공용 ────────────────────────────────────────────────────
    public const string Search      = "\uE721"; // Search
    /// <summary>
    /// Globe and Web hold the same code point, so web results and the globe icon render
    /// identically.
    /// </summary>
    public const string Globe       = "\uE774"; // Globe
    public const string Folder      = "\uE8B7"; // OpenFile
    public const string Terminal    = "\uE756"; // Command Prompt
    public const string LaunchIcon  = "\uE7C4"; // OpenInNewWindow
    /// <summary>
    /// Clipboard and ClipPaste hold the same value.
    /// </summary>
    public const string Clipboard   = "\uE77F"; // Paste
    public const string Workspace   = "\uE8A1"; // Work
    public const string Cloud       = "\uE82D"; // CloudUpload
    public const string Plugin      = "\uECCA"; // Puzzle
    public const string App         = "\uECAA"; // Apps

    // ── 파일 종류별 ────────────────────────────────────────────────────
    public const string File        = "\uE8A5"; // Document
    public const string Excel       = "\uE9F9"; // ExcelDocument
    /// <summary>
    /// Word reuses File's code point, so Word documents show the generic document glyph. Each
    /// constant holds its own literal, so editing File leaves Word unchanged.
    /// </summary>
    public const string Word        = "\uE8A5"; // Document
    public const string Slides      = "\uEE71"; // PowerPointDocument
    public const string Pdf         = "\uEA90"; // PDF
    /// <summary>
    /// Image and Picture share this value.
    /// </summary>
    public const string Image       = "\uEB9F"; // Pictures
    public const string Video       = "\uE714"; // Video
    public const string Music       = "\uEC4F"; // Audio
    /// <summary>
    /// Archive, JsonMinify and BatchIcon share this code point.
    /// </summary>
    public const string Archive     = "\uE8C6"; // ZipFolder
    public const string Code        = "\uE943"; // Code
    public const string Config      = "\uE713"; // Settings
    /// <summary>
    /// TextFile, Text, Equal and TextStats all hold this same code point.
    /// </summary>
    public const string TextFile    = "\uE8D2"; // Text
    public const string Web         = "\uE774"; // Globe

    // ── 상태·액션 ───────────────────────────────────────────────────────
    public const string Warning     = "\uE7BA"; // Warning
    public const string Error       = "\uEA39"; // ErrorBadge
    public const string Info        = "\uE946"; // Info
    public const string Save        = "\uE74E"; // Save
    /// <summary>
    /// Delete, RecycleBin and Uninstall share this value, so the three actions look alike.
    /// </summary>
    public const string Delete      = "\uE74D"; // Delete
    public const string Rename      = "\uE8AC"; // Rename
    public const string Restore     = "\uE72C"; // Refresh

    // ── AX Command 전용 (Segoe MDL2 실재 코드점) ─────────────────────
    public const string Calculator  = "\uE8EF"; // Calculator
    public const string Equal       = "\uE8D2"; // Equal (대체)
    public const string Snippet     = "\uE70B"; // Note
    public const string Text        = "\uE8D2"; // Text
    /// <summary>
    /// History and RecentFiles share this value.
    /// </summary>
    public const string History     = "\uE81C"; // History
    public const string ClipPaste   = "\uE77F"; // Paste
    public const string Picture     = "\uEB9F"; // Pictures
    public const string Lock        = "\uE72E"; // Lock
    public const string Sleep       = "\uEC46"; // Sleep
    public const string Power       = "\uE7E8"; // PowerButton
    public const string Restart     = "\uE777"; // Reboot
    /// <summary>
    /// Unlike most constants here, this code point starts with F rather than E, but it is still in
    /// the private-use range.
    /// </summary>
    public const string Logout      = "\uF3B1"; // ForwardMail (SignOut 대체)
    public const string RecycleBin  = "\uE74D"; // Delete (RecycleBin 대체)
    public const string MediaPlay   = "\uE768"; // Play
    public const string MediaNext   = "\uE893"; // Next
    public const string MediaPrev   = "\uE892"; // Previous
    public const string VolumeUp    = "\uE995"; // Volume
    public const string VolumeDown  = "\uE993"; // VolumeDown
    public const string VolumeMute  = "\uE74F"; // MuteVolume (Mute 대체)
    public const string Computer    = "\uE7F4"; // DeveloperTools (SystemInfo 대체)
    public const string Person      = "\uE77B"; // Contact
    public const string Network     = "\uE968"; // Wifi (Network 대체)
    public const string Battery     = "\uE83F"; // Battery0
    /// <summary>
    /// Battery, BatteryCharging and BatteryLow are three distinct code points, so each state gets
    /// its own glyph.
    /// </summary>
    public const string BatteryCharging = "\uE83E"; // Battery
    public const string BatteryLow = "\uEBA0"; // Battery1 (Low 대체)
    public const string Clock       = "\uE823"; // Clock (TimerClock 대체)
    public const string Processor   = "\uE950"; // Processor
    /// <summary>
    /// Memory holds the same value as Processor, so CPU and memory entries show one glyph.
    /// </summary>
    public const string Memory      = "\uE950"; // Processor (Memory 대체)
    public const string Storage     = "\uEDA2"; // HardDrive
    public const string Emoji       = "\uE76E"; // Emoji2
    public const string ColorPicker = "\uE771"; // AddFriend (ColorPicker 대체 — 유효 코드)
    public const string Timer       = "\uE916"; // Timer (TimerIcon 대체)
    public const string RecentFiles = "\uE81C"; // History (Recent 대체)
    public const string Currency    = "\uE8EE"; // Currency
    public const string Uninstall   = "\uE74D"; // Delete (Trash 대체)

    // ── 추가 아이콘 ────────────────────────────────────────────────────
    public const string Note        = "\uE70B"; // Note
    /// <summary>
    /// PortIcon shares Network's value.
    /// </summary>
    public const string PortIcon    = "\uE968"; // Wifi (Port 대체)
    public const string EnvVar      = "\uE8D7"; // Variable (EnvVariable 대체)
    public const string JsonValid   = "\uE930"; // Accept (JsonValid 대체)
    public const string JsonFormat  = "\uE8A4"; // Code (JsonFormat 대체)
    public const string JsonMinify  = "\uE8C6"; // ZipFolder (JsonMinify 대체)
    /// <summary>
    /// This is the only constant without a trailing name comment. Its code point is used by no
    /// other constant in the class.
    /// </summary>
    public const string EncodeIcon  = "\uE8CB";
    public const string SnapLayout  = "\uE8A0"; // Library (SnapLayout 대체)
    public const string CaptureIcon = "\uE722"; // Camera (CaptureOutline 대체)
    public const string ScrollCapture = "\uE8F4"; // PageOrientation (ScrollCaptureDown 대체)
    public const string ReminderBell = "\uEA8F"; // Ringer (Bell 대체)
    public const string Lightbulb   = "\uE82F"; // Lightbulb
    public const string EyeDropper  = "\uEF3C"; // TransparentEmpty (EyedropperAlt 대체)
    public const string DateIcon    = "\uE787"; // Calendar (CalendarEmpty 대체)
    public const string ServiceIcon  = "\uE912"; // Admin (ServiceSettings 대체)
    public const string PipeIcon     = "\uE8C8"; // NetworkTower (PipeArrow 대체)
    /// <summary>
    /// JournalIcon shares its value with Snippet and Note.
    /// </summary>
    public const string JournalIcon  = "\uE70B"; // Note (Journal 대체)
    /// <summary>
    /// RoutineIcon and Lightbulb are the same code point.
    /// </summary>
    public const string RoutineIcon  = "\uE82F"; // Lightbulb (Routine 대체)
    public const string BatchIcon    = "\uE8C6"; // ZipFolder (Batch 대체)
    public const string DiffIcon     = "\uE89A"; // Compare (FileDiff 대체)
    public const string WindowIcon   = "\uE8A7"; // MultiWindow (WindowScissors 대체)
    public const string TextStats    = "\uE8D2"; // Text (TextStats 대체)
    public const string Favorite     = "\uE728"; // Favorite 별표
    /// <summary>
    /// RenameIcon duplicates Rename's value.
    /// </summary>
    public const string RenameIcon   = "\uE8AC"; // Rename (이름 변경)
    /// <summary>
    /// MonitorIcon holds the same value as Computer.
    /// </summary>
    public const string MonitorIcon  = "\uE7F4"; // MonitorPortrait (Monitor 대체)
    public const string ScaffoldIcon = "\uE8F1"; // AllApps (Scaffold 대체)
}
