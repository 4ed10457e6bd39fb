/*
 * The "emoji" prefix: an emoji picker. Each emoji carries English and Korean keywords; the query
 * matches any of them, and Enter copies the emoji to the clipboard.
 */
using TortaRio.Services;

namespace TortaRio.Handlers;

public class EmojiHandler : IActionHandler
{
    // emoji, keywords (English and Korean, space-separated)
    private static readonly (string Emoji, string Keywords)[] Emojis =
    [
        ("😀", "grin smile happy 웃음 미소 행복"), ("😂", "joy laugh tears 웃음 눈물 폭소"), ("😊", "blush smile 미소 수줍"),
        ("😍", "love heart eyes 사랑 하트눈"), ("😘", "kiss 뽀뽀 키스"), ("😎", "cool sunglasses 멋짐 선글라스"),
        ("🤔", "thinking hmm 생각 고민"), ("😅", "sweat smile 땀 민망"), ("😭", "sob cry 울음 눈물 슬픔"),
        ("😢", "sad cry 슬픔 눈물"), ("😡", "angry rage 화남 분노"), ("😱", "scream shock 놀람 충격"),
        ("😴", "sleep tired 졸림 잠"), ("🤗", "hug 포옹 안아"), ("🙄", "eye roll 어이없음"),
        ("😇", "angel innocent 천사"), ("🥳", "party celebrate 파티 축하"), ("🤯", "mind blown 충격 멘붕"),
        ("😷", "mask sick 마스크 아픔"), ("🤮", "vomit sick 구토"), ("🥺", "pleading puppy 부탁 애원"),
        ("👍", "thumbs up like good ok 좋아요 최고 굿"), ("👎", "thumbs down dislike bad 싫어요"), ("👏", "clap applause 박수"),
        ("🙏", "pray please thanks 기도 부탁 감사"), ("👋", "wave hello hi bye 안녕 인사 손"), ("💪", "muscle strong 힘 근육 화이팅"),
        ("✌️", "victory peace 브이 평화"), ("👌", "ok perfect 오케이"), ("🤝", "handshake deal 악수 협력"),
        ("👀", "eyes look 눈 보기"), ("❤️", "heart love red 하트 사랑 빨강"), ("💔", "broken heart 상심 이별"),
        ("💕", "hearts love 하트 사랑"), ("💯", "hundred perfect 백점 완벽"), ("🔥", "fire hot lit 불 불꽃 화이팅"),
        ("✨", "sparkles shine 반짝"), ("⭐", "star 별"), ("🌟", "glowing star 별 반짝"),
        ("⚡", "lightning zap 번개 전기"), ("☀️", "sun sunny 해 맑음 날씨"), ("🌧️", "rain 비 날씨"),
        ("❄️", "snow cold 눈 겨울 추움"), ("🌈", "rainbow 무지개"), ("🌸", "cherry blossom flower 벚꽃 꽃 봄"),
        ("🍀", "clover luck 네잎클로버 행운"), ("🎉", "tada party celebrate 축하 파티 폭죽"), ("🎂", "birthday cake 생일 케이크"),
        ("🎁", "gift present 선물"), ("🎄", "christmas tree 크리스마스 트리"), ("🏆", "trophy win 트로피 우승"),
        ("✅", "check done 체크 완료"), ("❌", "cross no wrong 엑스 취소 오답"), ("⚠️", "warning caution 경고 주의"),
        ("❓", "question 물음표 질문"), ("❗", "exclamation 느낌표 중요"), ("💡", "idea bulb 아이디어 전구"),
        ("📌", "pin 압정 고정"), ("📎", "paperclip attach 클립 첨부"), ("📝", "memo note write 메모 작성"),
        ("📅", "calendar date 달력 일정"), ("⏰", "alarm clock 알람 시계"), ("⏳", "hourglass wait 모래시계 대기"),
        ("📧", "email mail 이메일 메일"), ("📞", "phone call 전화"), ("💻", "laptop computer 노트북 컴퓨터"),
        ("🖥️", "desktop computer 컴퓨터 모니터"), ("📱", "mobile phone 휴대폰 핸드폰"), ("🔒", "lock secure 잠금 보안"),
        ("🔑", "key 열쇠 키"), ("🔍", "search magnify 검색 돋보기"), ("📈", "chart up growth 상승 그래프"),
        ("📉", "chart down 하락 그래프"), ("💰", "money bag 돈 부자"), ("💸", "money fly spend 지출 돈"),
        ("☕", "coffee 커피 카페"), ("🍺", "beer 맥주 술"), ("🍕", "pizza 피자"), ("🍚", "rice 밥"),
        ("🍜", "noodle ramen 라면 국수"), ("🍗", "chicken 치킨 닭"), ("🚀", "rocket launch 로켓 출시"),
        ("🚗", "car 자동차 차"), ("✈️", "airplane travel 비행기 여행"), ("🏠", "house home 집"),
        ("🐶", "dog puppy 강아지 개"), ("🐱", "cat 고양이"), ("🐻", "bear 곰"), ("🐰", "rabbit bunny 토끼"),
        ("🐛", "bug 버그 벌레"), ("🤖", "robot bot ai 로봇"), ("👻", "ghost 유령"), ("💩", "poop 똥"),
    ];

    public string Prefix => "emoji";

    public PluginMetadata Metadata => new("Emoji", "이모지 피커", "1.0", "AX", "이모지 검색 · Enter로 클립보드 복사");

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        var q = query.Trim();
        var items = Emojis
            .Where(e => q.Length == 0 || e.Keywords.Split(' ').Any(k => k.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .Take(30)
            .Select(e => new LauncherItem($"{e.Emoji}  {e.Keywords.Split(' ')[0]}", e.Keywords, null, e.Emoji, null, "\uE76E"))
            .ToList();
        if (items.Count == 0)
            items.Add(new LauncherItem($"'{q}'에 맞는 이모지가 없습니다", "예: emoji 하트  /  emoji wave  /  emoji 불꽃", null, null, null, "\uE76E"));
        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        if (item.Data is string emoji)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => System.Windows.Clipboard.SetText(emoji));
            NotificationService.Notify("이모지", $"{emoji} 복사됨");
        }
        return Task.CompletedTask;
    }
}
