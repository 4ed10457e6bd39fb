/*
 * Maps icon names to Unicode emoji strings through one static, case-insensitive dictionary.
 * Callers pass a name to Resolve to get a glyph. Contains answers whether a name is registered
 * without returning the fallback glyph. All hands out the same dictionary instance, typed as
 * read-only. Several names share one glyph (for example "check" and "checkmark", or "error" and
 * "multiply"), so the mapping cannot be reversed to recover a single name.
 */
using System.Collections.Generic;

namespace TortaRio.Services.Agent;

/// <summary>
/// Central component-id → Unicode emoji 해결. 각 전문가는 icon 필드에 이 이름을 기재하고
/// 렌더러가 Resolve() 호출로 실제 글립으로 변환한다.
/// </summary>
internal static class IconLibrary
{
    /// <summary>
    /// The dictionary is built with OrdinalIgnoreCase, so "Warning", "WARNING" and "warning" all
    /// find the same entry. It is filled with indexer initializers rather than Add calls, so a key
    /// repeated further down would silently replace the earlier value instead of throwing at type
    /// initialization. To add an icon, insert one ["name"] = "glyph" line in any group. The group
    /// headings only organize the list and have no effect on lookup. Names are matched exactly
    /// after trimming, so "thumbs_up" and "thumbs up" are different keys.
    /// </summary>
    private static readonly Dictionary<string, string> Symbols = new(System.StringComparer.OrdinalIgnoreCase)
    {
        // ── 체크/상태 (가장 많이 쓰는 것 앞으로) ──
        ["checkmark"]   = "✔",
        ["check"]       = "✔",
        ["check_box"]   = "☑",
        ["warning"]     = "⚠",
        ["info"]        = "ℹ",
        ["error"]       = "✖",
        ["question"]    = "❓",
        ["exclamation"] = "❗",
        ["prohibited"]  = "🚫",
        ["sos"]         = "🆘",
        ["new"]         = "🆕",
        ["free"]        = "🆓",
        ["ok"]          = "🆗",
        ["cool"]        = "🆒",
        ["up"]          = "🆙",
        ["vs"]          = "🆚",
        ["100"]         = "💯",

        // ── 인물/감정 ──
        ["people"]      = "👥",
        ["person"]      = "👤",
        ["thumbs_up"]   = "👍",
        ["thumbs_down"] = "👎",
        ["clap"]        = "👏",
        ["handshake"]   = "🤝",
        ["wave_hand"]   = "👋",
        ["pray"]        = "🙏",
        ["muscle"]      = "💪",
        ["brain"]       = "🧠",
        ["eye"]         = "👁",
        ["speech"]      = "💬",
        ["thought"]     = "💭",
        ["phone"]       = "📞",
        ["email"]       = "📧",
        ["inbox"]       = "📥",
        ["outbox"]      = "📤",

        // ── 문서/파일 ──
        ["document"]    = "📄",
        ["documents"]   = "📑",
        ["folder"]      = "📁",
        ["folder_open"] = "📂",
        ["calendar"]    = "📅",
        ["clipboard"]   = "📋",
        ["pushpin"]     = "📌",
        ["pin"]         = "📌",
        ["paperclip"]   = "📎",
        ["ruler"]       = "📏",
        ["scissors"]    = "✂",
        ["pen"]         = "🖊",
        ["pencil"]      = "✏",
        ["memo"]        = "📝",
        ["book"]        = "📖",
        ["books"]       = "📚",
        ["notebook"]    = "📓",
        ["newspaper"]   = "📰",
        ["label"]       = "🏷",
        ["tag"]         = "🏷",
        ["package"]     = "📦",
        ["mailbox"]     = "📬",
        ["fax"]         = "📠",
        ["printer"]     = "🖨",
        ["computer"]    = "💻",
        ["desktop"]     = "🖥",
        ["keyboard"]    = "⌨",
        ["mouse"]       = "🖱",

        // ── 시간/기록 ──
        ["clock"]       = "🕐",
        ["hourglass"]   = "⏳",
        ["stopwatch"]   = "⏱",
        ["alarm"]       = "⏰",
        ["timer"]       = "⏲",

        // ── 보안/검색/탐색 ──
        ["lock"]            = "🔒",
        ["unlock"]          = "🔓",
        ["key"]             = "🔑",
        ["shield"]          = "🛡",
        ["search"]          = "🔍",
        ["magnify_right"]   = "🔎",
        ["binoculars"]      = "🔭",
        ["compass"]         = "🧭",
        ["map"]             = "🗺",
        ["globe"]           = "🌐",
        ["globe_asia"]      = "🌏",
        ["globe_americas"]  = "🌎",
        ["globe_europe"]    = "🌍",

        // ── 도구/빌드 ──
        ["wrench"]      = "🔧",
        ["hammer"]      = "🔨",
        ["nut_bolt"]    = "🔩",
        ["link"]        = "🔗",
        ["chain"]       = "⛓",
        ["refresh"]     = "🔄",
        ["recycle"]     = "♻",
        ["gear"]        = "⚙",

        // ── 칭찬/보상 ──
        ["trophy"]      = "🏆",
        ["medal"]       = "🏅",
        ["medal_gold"]  = "🥇",
        ["medal_silver"]= "🥈",
        ["medal_bronze"]= "🥉",
        ["crown"]       = "👑",
        ["gem"]         = "💎",
        ["lightbulb"]   = "💡",
        ["target"]      = "🎯",

        // ── 화살표/강조 ──
        ["rocket"]          = "🚀",
        ["fire"]            = "🔥",
        ["bell"]            = "🔔",
        ["sparkle"]         = "✨",
        ["sparkles"]        = "✨",
        ["rainbow"]         = "🌈",
        ["confetti"]        = "🎉",
        ["party"]           = "🎊",
        ["balloon"]         = "🎈",
        ["gift"]            = "🎁",
        ["heart"]           = "❤",
        ["star"]            = "⭐",
        ["thumbs"]          = "👍",
        ["arrow_right"]     = "➡",
        ["arrow_left"]      = "⬅",
        ["arrow_up"]        = "⬆",
        ["arrow_down"]      = "⬇",
        ["arrow_up_right"]  = "↗",
        ["arrow_down_right"]= "↘",
        ["arrow_curved"]    = "↩",

        // ── 경제/비즈니스 ──
        ["money"]       = "💰",
        ["money_bag"]   = "💰",
        ["dollar"]      = "💵",
        ["credit_card"] = "💳",
        ["receipt"]     = "🧾",
        ["chart_up"]    = "📈",
        ["chart_down"]  = "📉",
        ["bar_chart"]   = "📊",

        // ── 교통/건물 ──
        ["car"]         = "🚗",
        ["bus"]         = "🚌",
        ["train"]       = "🚆",
        ["airplane"]    = "✈",
        ["ship"]        = "🚢",
        ["bicycle"]     = "🚲",
        ["building"]    = "🏢",
        ["hospital"]    = "🏥",
        ["school"]      = "🏫",
        ["factory"]     = "🏭",
        ["house"]       = "🏠",
        ["store"]       = "🏪",
        ["bank"]        = "🏦",

        // ── 날씨/자연 ──
        ["tree"]        = "🌳",
        ["leaf"]        = "🍃",
        ["flower"]      = "🌸",
        ["seedling"]    = "🌱",
        ["earth"]       = "🌍",
        ["water"]       = "💧",
        ["snowflake"]   = "❄",

        // ── 과학/기술 ──
        ["atom"]        = "⚛",
        ["dna"]         = "🧬",
        ["microscope"]  = "🔬",
        ["telescope"]   = "🔭",
        ["test_tube"]   = "🧪",
        ["petri_dish"]  = "🧫",

        // ── 음식/생활 ──
        ["coffee"]      = "☕",
        ["pizza"]       = "🍕",

        // ── 수학/논리 ──
        ["plus"]        = "➕",
        ["minus"]       = "➖",
        ["multiply"]    = "✖",
        ["divide"]      = "➗",
        ["infinity"]    = "♾",
        ["copyright"]   = "©",
        ["trademark"]   = "™",
        ["registered"]  = "®",

        // ── 배터리/배출 ──
        ["battery"]     = "🔋",
        ["plug"]        = "🔌",
        ["magnet"]      = "🧲",

        // ── 예술/엔터테인먼트 ──
        ["crystal_ball"]= "🔮",
        ["palette"]     = "🎨",
        ["movie"]       = "🎬",
        ["music"]       = "🎵",
        ["headphone"]   = "🎧",
        ["camera"]      = "📷",
        ["video"]       = "📹",

        // ── 통신/미디어 ──
        ["satellite"]   = "📡",
        ["antenna"]     = "📡",
        ["megaphone"]   = "📢",
        ["loudspeaker"] = "📢",
        ["mute"]        = "🔇",
        ["speaker"]     = "🔊",
        ["zzz"]         = "💤",
        ["smiley"]      = "😊",
        ["cloud"]       = "☁",
        ["sun"]         = "☀",
        ["moon"]        = "🌙",
        ["lightning"]   = "⚡",
        ["flag"]        = "🚩",

        // ── 기타 ──
        ["home"]        = "🏠",
        ["cross"]       = "✝",
        ["diamond"]     = "💠",
        ["no_symbol"]   = "🚫",
    };

    /// <summary>
    /// Component id를 Unicode 심볼로 해결한다. 모르는 id는 "❓" 반환 (UI 편집 시 디버깅 도움).
    /// </summary>
    public static string Resolve(string iconName)
    {
        // A null, empty or all-whitespace name returns an empty string, which produces no glyph at
        // all. This differs from an unknown name, which returns the visible "❓". For example,
        // Resolve(null) and Resolve("   ") both return "".
        if (string.IsNullOrWhiteSpace(iconName)) return "";
        // Leading and trailing spaces are trimmed before lookup, so Resolve("  Rocket ") returns
        // "🚀". An unregistered name such as "rocket_ship" returns "❓". That fallback is the same
        // glyph stored under "question", so the result alone cannot show whether a name was
        // missing. Use Contains when that distinction matters.
        return Symbols.TryGetValue(iconName.Trim(), out var ic) ? ic : "❓";
    }

    /// <summary>
    /// 라이브러리에 해당 id가 등록돼 있는지 확인한다 (디버깅용).
    /// </summary>
    public static bool Contains(string iconName)
        => !string.IsNullOrWhiteSpace(iconName) && Symbols.ContainsKey(iconName.Trim());

    /// <summary>
    /// 전체 아이콘 사전 (문서/테스트용).
    /// </summary>
    public static IReadOnlyDictionary<string, string> All => Symbols;
}
