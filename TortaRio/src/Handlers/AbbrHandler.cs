/*
 * Answers launcher queries for the "abbr" prefix by looking terms up in a built-in abbreviation
 * table merged with a user list kept as JSON under the roaming application-data folder.
 * GetItemsAsync picks one mode in a fixed order: the custom listing, an add preview, a delete
 * preview, the empty-query home screen, a category listing, and finally a text search. The add and
 * delete modes only build preview items that carry a tagged tuple in Data. ExecuteAsync later
 * reads that tuple and is the only place the JSON file is written. Copy tuples put text on the
 * clipboard instead.
 */
using System.Linq;
using TortaRio.Services;
using TortaRio.SDK;

namespace TortaRio.Handlers;

/// <summary>
/// "abbr " (/abbr) — IT·개발 약어 사전 핸들러.
///
/// 사용법:
///   abbr              → 전체 약어 수 + 카테고리
///   abbr api          → API 검색
///   abbr crud         → CRUD 상세
///   abbr custom       → 사용자 정의 약어 목록
///   abbr add ABC 설명  → 사용자 약어 추가
///   abbr del ABC      → 사용자 약어 삭제
///   abbr 카테고리명    → 카테고리별 목록
/// </summary>
public class AbbrHandler : IActionHandler
{
    /// <summary>
    /// GetItemsAsync compares its query with words such as "custom" and "add ", so it works on the
    /// text that follows this prefix.
    /// </summary>
    public string Prefix => "abbr";
    /// <summary>
    /// Builds a fresh metadata record on every read of the property rather than keeping one.
    /// </summary>
    public PluginMetadata Metadata => new(
        "Abbr", "IT·개발 약어 사전 — API · CRUD · REST · HTTP · SQL 등 내장",
        "1.0", "AX");

    /// <summary>
    /// Built-in dictionary, created once at type initialization and shared by every instance; each
    /// row holds the short form, expansion, Korean description and category. Some short forms occur
    /// more than once with a different expansion or category, for example LSP and MVP. Because
    /// search compares Short, such a query yields two exact hits and shows the list view rather
    /// than the detail view. The home screen count is this array's length, so repeated rows are
    /// counted separately.
    /// </summary>
    private static readonly AbbrEntry[] Entries =
    [
        // ── 웹/네트워크 ──────────────────────────────────────────────────
        new("API",    "Application Programming Interface",               "소프트웨어 간 통신 규격",          "웹/네트워크"),
        new("REST",   "Representational State Transfer",                 "HTTP 기반 아키텍처 스타일",         "웹/네트워크"),
        new("HTTP",   "HyperText Transfer Protocol",                     "웹 통신 프로토콜",                 "웹/네트워크"),
        new("HTTPS",  "HTTP Secure",                                     "TLS/SSL로 암호화된 HTTP",           "웹/네트워크"),
        new("HTML",   "HyperText Markup Language",                       "웹 페이지 마크업 언어",             "웹/네트워크"),
        new("CSS",    "Cascading Style Sheets",                          "웹 스타일 시트 언어",              "웹/네트워크"),
        new("URL",    "Uniform Resource Locator",                        "인터넷 자원 주소",                 "웹/네트워크"),
        new("URI",    "Uniform Resource Identifier",                     "자원 식별자 (URL의 상위 개념)",     "웹/네트워크"),
        new("DNS",    "Domain Name System",                              "도메인 ↔ IP 변환 시스템",           "웹/네트워크"),
        new("IP",     "Internet Protocol",                               "인터넷 패킷 전송 프로토콜",         "웹/네트워크"),
        new("TCP",    "Transmission Control Protocol",                   "신뢰성 연결형 전송 프로토콜",       "웹/네트워크"),
        new("UDP",    "User Datagram Protocol",                          "비연결형 전송 프로토콜",            "웹/네트워크"),
        new("SSH",    "Secure Shell",                                    "원격 보안 접속 프로토콜",           "웹/네트워크"),
        new("FTP",    "File Transfer Protocol",                          "파일 전송 프로토콜",               "웹/네트워크"),
        new("SMTP",   "Simple Mail Transfer Protocol",                   "이메일 전송 프로토콜",              "웹/네트워크"),
        new("CDN",    "Content Delivery Network",                        "콘텐츠 분산 배포 네트워크",         "웹/네트워크"),
        new("VPN",    "Virtual Private Network",                         "가상 사설 네트워크",                "웹/네트워크"),
        new("NAT",    "Network Address Translation",                     "사설↔공인 IP 주소 변환",            "웹/네트워크"),
        new("CORS",   "Cross-Origin Resource Sharing",                   "브라우저 교차 출처 리소스 공유",    "웹/네트워크"),
        new("SSE",    "Server-Sent Events",                              "서버→클라이언트 단방향 스트림",     "웹/네트워크"),
        new("WebSocket", "WebSocket Protocol",                           "양방향 실시간 통신 프로토콜",       "웹/네트워크"),
        new("gRPC",   "Google Remote Procedure Call",                    "프로토콜 버퍼 기반 RPC 프레임워크", "웹/네트워크"),
        new("GraphQL","Graph Query Language",                            "API 쿼리 언어 (Facebook 개발)",     "웹/네트워크"),
        new("SOAP",   "Simple Object Access Protocol",                   "XML 기반 웹 서비스 프로토콜",       "웹/네트워크"),
        new("WSDL",   "Web Services Description Language",               "웹 서비스 인터페이스 설명 언어",    "웹/네트워크"),
        new("TLS",    "Transport Layer Security",                        "암호화 통신 프로토콜 (SSL 후속)",   "웹/네트워크"),
        new("SSL",    "Secure Sockets Layer",                            "암호화 통신 프로토콜 (TLS의 전신)", "웹/네트워크"),
        new("OAuth",  "Open Authorization",                              "위임 인증 표준 프로토콜",           "웹/네트워크"),
        new("MIME",   "Multipurpose Internet Mail Extensions",           "이메일·웹 콘텐츠 타입 표준",        "웹/네트워크"),

        // ── 개발 일반 ────────────────────────────────────────────────────
        new("CRUD",   "Create Read Update Delete",                       "기본 데이터 처리 4가지 연산",       "개발"),
        new("OOP",    "Object-Oriented Programming",                     "객체 지향 프로그래밍",              "개발"),
        new("SOLID",  "Single responsibility Open/closed Liskov Interface-segregation Dependency-inversion", "객체지향 5가지 설계 원칙", "개발"),
        new("DRY",    "Don't Repeat Yourself",                           "코드 중복 최소화 원칙",             "개발"),
        new("KISS",   "Keep It Simple, Stupid",                          "단순하게 유지하라 원칙",            "개발"),
        new("YAGNI",  "You Aren't Gonna Need It",                        "필요할 때만 구현하라 원칙",         "개발"),
        new("TDD",    "Test-Driven Development",                         "테스트 주도 개발 방법론",           "개발"),
        new("BDD",    "Behavior-Driven Development",                     "행동 주도 개발 방법론",             "개발"),
        new("DDD",    "Domain-Driven Design",                            "도메인 주도 설계",                  "개발"),
        new("MVC",    "Model-View-Controller",                           "UI 아키텍처 패턴",                  "개발"),
        new("MVP",    "Model-View-Presenter",                            "MVC의 변형, Presenter가 View와 Model 중재", "개발"),
        new("MVVM",   "Model-View-ViewModel",                            "WPF·모바일 아키텍처 패턴",           "개발"),
        new("SRP",    "Single Responsibility Principle",                  "단일 책임 원칙 (SOLID의 S)",        "개발"),
        new("OCP",    "Open/Closed Principle",                           "개방/폐쇄 원칙 (SOLID의 O)",        "개발"),
        new("LSP",    "Liskov Substitution Principle",                   "리스코프 치환 원칙 (SOLID의 L)",    "개발"),
        new("ISP",    "Interface Segregation Principle",                 "인터페이스 분리 원칙 (SOLID의 I)",  "개발"),
        new("DIP",    "Dependency Inversion Principle",                  "의존성 역전 원칙 (SOLID의 D)",      "개발"),
        new("IoC",    "Inversion of Control",                            "제어 역전 (프레임워크 핵심 개념)",  "개발"),
        new("DI",     "Dependency Injection",                            "의존성 주입 패턴",                  "개발"),
        new("AOP",    "Aspect-Oriented Programming",                     "관점 지향 프로그래밍",              "개발"),
        new("FP",     "Functional Programming",                          "함수형 프로그래밍",                 "개발"),
        new("DSL",    "Domain-Specific Language",                        "특정 도메인 전용 언어",             "개발"),
        new("SDK",    "Software Development Kit",                        "소프트웨어 개발 도구 모음",         "개발"),
        new("IDE",    "Integrated Development Environment",              "통합 개발 환경",                    "개발"),
        new("CLI",    "Command Line Interface",                          "명령줄 인터페이스",                 "개발"),
        new("GUI",    "Graphical User Interface",                        "그래픽 사용자 인터페이스",          "개발"),
        new("UI",     "User Interface",                                  "사용자 인터페이스",                 "개발"),
        new("UX",     "User Experience",                                 "사용자 경험",                       "개발"),
        new("SPA",    "Single Page Application",                         "단일 페이지 애플리케이션",          "개발"),
        new("SSR",    "Server-Side Rendering",                           "서버 사이드 렌더링",                "개발"),
        new("CSR",    "Client-Side Rendering",                           "클라이언트 사이드 렌더링",          "개발"),
        new("PWA",    "Progressive Web App",                             "프로그레시브 웹 앱",                "개발"),
        new("CDK",    "Cloud Development Kit",                           "클라우드 인프라 코드 개발 도구",    "개발"),
        new("ORM",    "Object-Relational Mapping",                       "객체-관계형 데이터베이스 매핑",     "개발"),
        new("REPL",   "Read-Eval-Print Loop",                            "대화형 프로그래밍 환경",            "개발"),
        new("GC",     "Garbage Collection",                              "자동 메모리 회수",                  "개발"),
        new("JIT",    "Just-In-Time Compilation",                        "실행 시점 컴파일",                  "개발"),
        new("AOT",    "Ahead-Of-Time Compilation",                       "사전 컴파일",                       "개발"),
        new("WASM",   "WebAssembly",                                     "브라우저용 바이너리 형식",          "개발"),
        new("AST",    "Abstract Syntax Tree",                            "추상 구문 트리",                    "개발"),
        new("LSP",    "Language Server Protocol",                        "언어 분석 서버 표준 프로토콜",      "개발"),

        // ── DB/데이터 ─────────────────────────────────────────────────────
        new("SQL",    "Structured Query Language",                       "관계형 DB 쿼리 언어",               "DB"),
        new("NoSQL",  "Not Only SQL",                                    "비관계형 데이터베이스 총칭",        "DB"),
        new("ACID",   "Atomicity Consistency Isolation Durability",      "DB 트랜잭션 4가지 성질",             "DB"),
        new("CAP",    "Consistency Availability Partition-tolerance",    "분산 DB 설계 이론 (셋 중 2개만 보장)", "DB"),
        new("ETL",    "Extract Transform Load",                          "데이터 추출·변환·적재 프로세스",    "DB"),
        new("OLTP",   "Online Transaction Processing",                   "트랜잭션 처리 중심 DB",             "DB"),
        new("OLAP",   "Online Analytical Processing",                    "분석 처리 중심 DB (데이터 웨어하우스)", "DB"),
        new("DDL",    "Data Definition Language",                        "DB 구조 정의 SQL (CREATE/ALTER/DROP)", "DB"),
        new("DML",    "Data Manipulation Language",                      "데이터 조작 SQL (SELECT/INSERT/UPDATE/DELETE)", "DB"),
        new("DCL",    "Data Control Language",                           "접근 권한 SQL (GRANT/REVOKE)",      "DB"),

        // ── 보안 ─────────────────────────────────────────────────────────
        new("JWT",    "JSON Web Token",                                  "JSON 기반 인증 토큰 표준",          "보안"),
        new("RBAC",   "Role-Based Access Control",                       "역할 기반 접근 제어",               "보안"),
        new("ABAC",   "Attribute-Based Access Control",                  "속성 기반 접근 제어",               "보안"),
        new("MFA",    "Multi-Factor Authentication",                     "다중 인증",                         "보안"),
        new("2FA",    "Two-Factor Authentication",                       "이중 인증",                         "보안"),
        new("XSS",    "Cross-Site Scripting",                            "악성 스크립트 삽입 공격",           "보안"),
        new("CSRF",   "Cross-Site Request Forgery",                      "교차 사이트 요청 위조 공격",        "보안"),
        new("SQL Injection", "SQL Injection Attack",                       "SQL 쿼리 삽입 공격",                "보안"),
        new("OWASP",  "Open Web Application Security Project",         "웹 보안 가이드라인 기관",            "보안"),
        new("CVE",    "Common Vulnerabilities and Exposures",           "공개 보안 취약점 DB",               "보안"),
        new("HTTPS",  "HTTP Secure",                                     "TLS로 암호화된 HTTP",               "보안"),
        new("AES",    "Advanced Encryption Standard",                    "대칭키 암호화 표준 (128/192/256bit)", "보안"),
        new("RSA",    "Rivest–Shamir–Adleman",                          "공개키 비대칭 암호화 알고리즘",      "보안"),
        new("HMAC",   "Hash-based Message Authentication Code",          "해시 기반 메시지 인증 코드",        "보안"),
        new("PKI",    "Public Key Infrastructure",                       "공개키 인프라",                     "보안"),

        // ── 클라우드/인프라 ───────────────────────────────────────────────
        new("AWS",    "Amazon Web Services",                             "아마존 클라우드 서비스",            "클라우드"),
        new("GCP",    "Google Cloud Platform",                           "구글 클라우드 서비스",              "클라우드"),
        new("SaaS",   "Software as a Service",                           "구독형 소프트웨어 서비스",          "클라우드"),
        new("PaaS",   "Platform as a Service",                           "플랫폼 서비스",                     "클라우드"),
        new("IaaS",   "Infrastructure as a Service",                     "인프라 서비스",                     "클라우드"),
        new("FaaS",   "Function as a Service",                           "서버리스 함수 서비스",              "클라우드"),
        new("K8s",    "Kubernetes",                                      "컨테이너 오케스트레이션 플랫폼",    "클라우드"),
        new("CI/CD",  "Continuous Integration/Continuous Delivery",     "지속적 통합/배포 파이프라인",       "클라우드"),
        new("IaC",    "Infrastructure as Code",                          "코드로 관리하는 인프라",             "클라우드"),
        new("VPC",    "Virtual Private Cloud",                           "가상 사설 클라우드 네트워크",       "클라우드"),
        new("SLA",    "Service Level Agreement",                         "서비스 수준 계약 (가용성 보장)",    "클라우드"),
        new("SLO",    "Service Level Objective",                         "서비스 수준 목표",                  "클라우드"),
        new("RTO",    "Recovery Time Objective",                         "복구 목표 시간",                    "클라우드"),
        new("RPO",    "Recovery Point Objective",                        "복구 목표 지점",                    "클라우드"),
        new("CDN",    "Content Delivery Network",                        "콘텐츠 분산 배포 네트워크",         "클라우드"),
        new("ECS",    "Elastic Container Service",                       "AWS 컨테이너 관리 서비스",          "클라우드"),
        new("ECR",    "Elastic Container Registry",                      "AWS 컨테이너 이미지 저장소",        "클라우드"),
        new("EKS",    "Elastic Kubernetes Service",                      "AWS 관리형 Kubernetes",             "클라우드"),

        // ── AI/ML ──────────────────────────────────────────────────────
        new("AI",     "Artificial Intelligence",                         "인공지능",                          "AI/ML"),
        new("ML",     "Machine Learning",                                "머신러닝",                          "AI/ML"),
        new("DL",     "Deep Learning",                                   "딥러닝",                            "AI/ML"),
        new("LLM",    "Large Language Model",                            "대규모 언어 모델",                  "AI/ML"),
        new("NLP",    "Natural Language Processing",                     "자연어 처리",                       "AI/ML"),
        new("CNN",    "Convolutional Neural Network",                    "합성곱 신경망",                     "AI/ML"),
        new("RNN",    "Recurrent Neural Network",                        "순환 신경망",                       "AI/ML"),
        new("GAN",    "Generative Adversarial Network",                  "생성적 적대 신경망",                "AI/ML"),
        new("RAG",    "Retrieval-Augmented Generation",                  "검색 증강 생성 (LLM + 검색)",       "AI/ML"),
        new("RLHF",   "Reinforcement Learning from Human Feedback",      "인간 피드백 강화학습",              "AI/ML"),
        new("GPT",    "Generative Pre-trained Transformer",              "생성형 사전학습 변환기 (OpenAI)",   "AI/ML"),
        new("BERT",   "Bidirectional Encoder Representations from Transformers", "양방향 트랜스포머 언어 모델", "AI/ML"),
        new("SFT",    "Supervised Fine-Tuning",                          "지도 학습 파인튜닝",                "AI/ML"),
        new("LoRA",   "Low-Rank Adaptation",                             "저순위 행렬 파인튜닝 기법",          "AI/ML"),
        new("MCP",    "Model Context Protocol",                          "LLM 외부 도구 연결 표준 프로토콜",  "AI/ML"),
        new("CoT",    "Chain of Thought",                                "사고 단계 명시 프롬프팅",           "AI/ML"),

        // ── 데이터 형식 ──────────────────────────────────────────────────
        new("JSON",   "JavaScript Object Notation",                      "경량 데이터 교환 형식",             "데이터형식"),
        new("XML",    "Extensible Markup Language",                      "확장 가능 마크업 언어",             "데이터형식"),
        new("YAML",   "YAML Ain't Markup Language",                      "사람이 읽기 쉬운 데이터 직렬화 형식", "데이터형식"),
        new("TOML",   "Tom's Obvious, Minimal Language",                "설정 파일 전용 경량 형식",           "데이터형식"),
        new("CSV",    "Comma-Separated Values",                          "쉼표 구분 데이터 형식",             "데이터형식"),
        new("TSV",    "Tab-Separated Values",                            "탭 구분 데이터 형식",               "데이터형식"),
        new("Protobuf","Protocol Buffers",                               "구글 이진 직렬화 형식",             "데이터형식"),
        new("Avro",   "Apache Avro",                                    "Hadoop 생태계 이진 직렬화",          "데이터형식"),
        new("Parquet","Apache Parquet",                                 "열 지향 이진 데이터 형식",          "데이터형식"),
        new("Base64", "Base 64 encoding",                                "이진 데이터 텍스트 인코딩 (64진수)", "데이터형식"),

        // ── 협업/프로세스 ────────────────────────────────────────────────
        new("VCS",    "Version Control System",                          "버전 관리 시스템",                  "협업"),
        new("SCM",    "Source Code Management",                          "소스 코드 관리",                    "협업"),
        new("PR",     "Pull Request",                                    "코드 병합 요청 (GitHub 용어)",       "협업"),
        new("MR",     "Merge Request",                                   "코드 병합 요청 (GitLab 용어)",      "협업"),
        new("LGTM",   "Looks Good To Me",                               "코드 리뷰 승인 표현",              "협업"),
        new("WIP",    "Work In Progress",                               "진행 중 작업",                      "협업"),
        new("RFC",    "Request for Comments",                            "의견 요청 문서 (표준화 프로세스)",  "협업"),
        new("POC",    "Proof of Concept",                               "개념 검증",                         "협업"),
        new("MVP",    "Minimum Viable Product",                         "최소 기능 제품",                    "협업"),
        new("KPI",    "Key Performance Indicator",                       "핵심 성과 지표",                    "협업"),
        new("OKR",    "Objectives and Key Results",                      "목표 및 핵심 결과",                 "협업"),
        new("SOP",    "Standard Operating Procedure",                    "표준 운영 절차",                    "협업"),
    ];

    /// <summary>
    /// Derived from the built-in entries only, so the default category of custom abbreviations is
    /// never listed here. A custom entry is therefore unreachable through the category mode and
    /// appears only in search and the custom listing. The same array drives both the home screen
    /// and the recognition of a category query.
    /// </summary>
    private static readonly string[] Categories = Entries.Select(e => e.Category).Distinct().ToArray();

    // ── 사용자 정의 약어 파일 ──────────────────────────────────────────────

    private static readonly string CustomPath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TortaRio", "abbr_custom.json");

    /// <summary>
    /// Immutable row used for built-in entries and, after conversion, for custom ones during
    /// search. As a record it compares by value across all four fields, which the search relies on
    /// when it keeps exact matches out of the partial list.
    /// </summary>
    private record AbbrEntry(
        string Short,
        string Full,
        string Description,
        string Category);

    /// <summary>
    /// Shape of one element of the JSON array on disk; the attributes map the properties to the
    /// keys short, full, desc and cat. Every property starts with a value, so an object missing a
    /// key still deserializes to non-null text.
    /// </summary>
    private sealed class CustomAbbr
    {
        [System.Text.Json.Serialization.JsonPropertyName("short")]
        public string Short { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("full")]
        public string Full { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("desc")]
        public string Description { get; set; } = "";
        /// <summary>
        /// ExecuteAsync never sets Category, so every entry it saves gets this default, and stored
        /// objects without the cat key read back with it too.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("cat")]
        public string Category { get; set; } = "사용자정의";
    }

    /// <summary>
    /// Reader for the display paths. A missing file gives an empty list, a JSON literal null gives
    /// an empty list through the ?? fallback, and any read or parse exception is swallowed, so
    /// results still appear with no custom entries.
    /// </summary>
    private static List<CustomAbbr> LoadCustom()
    {
        try
        {
            if (System.IO.File.Exists(CustomPath))
                return System.Text.Json.JsonSerializer.Deserialize<List<CustomAbbr>>(
                    System.IO.File.ReadAllText(CustomPath)) ?? [];
        }
        catch { }
        return [];
    }

    /// <summary>
    /// Reader used before writing. Unlike LoadCustom it has no catch, so an unreadable or malformed
    /// file throws out of ExecuteAsync before SaveCustom runs. The file then stays as it was and is
    /// not replaced by a list that has lost its old entries.
    /// </summary>
    private static List<CustomAbbr> LoadCustomForSave() =>
        System.IO.File.Exists(CustomPath)
            ? System.Text.Json.JsonSerializer.Deserialize<List<CustomAbbr>>(
                System.IO.File.ReadAllText(CustomPath)) ?? []
            : [];

    /// <summary>
    /// Replaces the whole file with the given list, so callers must pass the complete list; both
    /// callers load it with LoadCustomForSave, edit it in memory and hand it back.
    /// </summary>
    private static void SaveCustom(List<CustomAbbr> list)
    {
        // Creates the TortaRio folder under application data on first save; CreateDirectory does
        // nothing when the folder already exists. CustomPath is always built from a folder plus a
        // file name, so the null-forgiving operator holds.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(CustomPath)!);
        System.IO.File.WriteAllText(CustomPath,
            System.Text.Json.JsonSerializer.Serialize(list,
                new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                }));
    }

    /// <summary>
    /// Runs synchronously and wraps the finished list in a completed task; the cancellation token
    /// is never consulted. Each branch returns as soon as it matches, so the order of the checks
    /// decides the mode. For example, a query equal to "custom" is never searched as an
    /// abbreviation.
    /// </summary>
    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct)
    {
        // Because the query is trimmed, "add" or "del" typed alone cannot match the "add " and
        // "del " prefixes below and falls through to the search branch.
        var q = query.Trim();
        var items = new List<LauncherItem>();

        // ── abbr custom → 사용자 정의 약어 목록 ─────────────────────────
        if (q.Equals("custom", StringComparison.OrdinalIgnoreCase))
        {
            var custom = LoadCustom();
            // The file is read again on every query that reaches this branch. A file that exists
            // but cannot be parsed also lands here, because LoadCustom hides the error.
            if (custom.Count == 0)
            {
                items.Add(new LauncherItem(
                    "사용자 정의 약어 없음",
                    "abbr add <약어> <풀이> [설명]  으로 추가하세요",
                    null, null, Symbol: "\uE82D"));
            }
            else
            {
                items.Add(new LauncherItem($"사용자 정의 약어  {custom.Count}개", "", null, null,
                    Symbol: "\uE82D"));
                // Each row copies "SHORT: Full" when executed, the same format MakeAbbrItem uses
                // for built-in rows.
                foreach (var c in custom)
                    items.Add(new LauncherItem(c.Short, c.Full + "  ·  " + c.Description, null,
                        ("copy", c.Short + ": " + c.Full), Symbol: "\uE82D"));
            }
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── abbr add <약어> <풀이> [설명] → 추가 (2단계 입력) ──────────
        if (q.StartsWith("add ", StringComparison.OrdinalIgnoreCase))
        {
            // Everything after "add ", e.g. "ROI 투자수익률 Return on Investment".
            var rest  = q[4..].Trim();
            // Splits into at most three parts, so everything after the second word stays together
            // as the description. The example gives ROI, 투자수익률 and "Return on Investment".
            var parts = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            // With only a short form, e.g. "add ROI", just a usage hint is shown and no item
            // carries data to save.
            if (parts.Length < 2)
            {
                items.Add(new LauncherItem("사용법: abbr add <약어> <풀이> [설명]",
                    "예: abbr add ROI 투자수익률 Return on Investment",
                    null, null, Symbol: "\uE82D"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            // Uppercased for the preview title and the payload; ExecuteAsync uppercases again when
            // storing, so the stored key is uppercase either way.
            var @short = parts[0].ToUpper();
            var full   = parts[1];
            var desc   = parts.Length > 2 ? parts[2] : "";
            // Joins the fields with '|' into the second value of the tuple, and ExecuteAsync
            // splits on the same character with a limit of three. For the example the payload is
            // "ROI|투자수익률|Return on Investment".
            var payload = $"{@short}|{full}|{desc}";
            // Nothing is written yet. Choosing this item passes the ("add", payload) tuple to
            // ExecuteAsync, which performs the save.
            items.Add(new LauncherItem("약어 추가: " + @short + "  =  " + full,
                desc.Length > 0 ? desc : "Enter: 저장",
                null, ("add", payload), Symbol: "\uE82D"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── abbr del <약어> → 삭제 확인 ──────────────────────────────────
        if (q.StartsWith("del ", StringComparison.OrdinalIgnoreCase))
        {
            // Uppercased so the preview and the later notification show the normalized form; the
            // removal in ExecuteAsync matches case-insensitively regardless.
            var target = q[4..].Trim().ToUpper();
            if (string.IsNullOrEmpty(target))
            {
                items.Add(new LauncherItem("사용법: abbr del <약어>",
                    "예: abbr del ROI", null, null, Symbol: "\uE82D"));
                return Task.FromResult<IEnumerable<LauncherItem>>(items);
            }
            // The preview does not check that the abbreviation exists. Only the custom file is
            // edited on execute, so built-in entries can never be removed this way.
            items.Add(new LauncherItem("약어 삭제: " + target,
                "Enter: 삭제 확인", null, ("del", target), Symbol: "\uE82D"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── abbr (전체 보기) ─────────────────────────────────────────────
        if (string.IsNullOrWhiteSpace(q))
        {
            // The count covers the built-in array only; custom entries are not included.
            items.Add(new LauncherItem(
                $"IT·개발 약어 사전  {Entries.Length}개",
                "abbr <약어>  예: abbr api / abbr crud / abbr jwt",
                null, null, Symbol: "\uE82D"));

            items.Add(new LauncherItem("abbr add <약어> <풀이>  — 나만의 약어 추가",
                "예: abbr add ROI 투자수익률",
                null, null, Symbol: "\uE82D"));

            items.Add(new LauncherItem("── 카테고리 ──", "", null, null, Symbol: "\uE82D"));
            foreach (var cat in Categories)
            {
                // Scans the whole array once per category to get that category's count.
                var count = Entries.Count(e => e.Category == cat);
                items.Add(new LauncherItem(cat, $"{count}개  ·  abbr {cat}로 목록 보기",
                    null, null, Symbol: "\uE82D"));
            }

            items.Add(new LauncherItem("── 자주 쓰는 약어 ──", "", null, null, Symbol: "\uE82D"));
            // Each favorite is looked up by Short and the first match is used. A name absent from
            // the table is skipped by the null check rather than causing an error.
            var favorites = new[] { "API", "CRUD", "REST", "JWT", "SQL", "CI/CD", "TDD", "OOP" };
            foreach (var fav in favorites)
            {
                var e = Entries.FirstOrDefault(x => x.Short.Equals(fav, StringComparison.OrdinalIgnoreCase));
                if (e is not null) items.Add(MakeAbbrItem(e));
            }

            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── abbr 카테고리명 ───────────────────────────────────────────────
        if (Categories.Any(c => c.Equals(q, StringComparison.OrdinalIgnoreCase)))
        {
            // Category names match case-insensitively, so "ai/ml" lists the AI/ML entries. The
            // header then echoes the query as typed, not the stored spelling.
            var inCat = Entries
                .Where(e => e.Category.Equals(q, StringComparison.OrdinalIgnoreCase))
                .ToList();
            items.Add(new LauncherItem($"{q}  {inCat.Count}개", "", null, null, Symbol: "\uE82D"));
            foreach (var e in inCat)
                items.Add(MakeAbbrItem(e));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // ── 검색 (정확도 순: 정확 일치 → 포함) — 내장 + 사용자 정의 통합 ─
        List<AbbrEntry> allEntries = Entries
            .Concat(LoadCustom().Select(c => new AbbrEntry(c.Short, c.Full, c.Description, c.Category)))
            .ToList();

        // Exact means the short form alone equals the query, ignoring case; the expansion and
        // description are not considered here.
        var exact   = allEntries.Where(e => e.Short.Equals(q, StringComparison.OrdinalIgnoreCase)).ToList();
        // Partial matches skip anything already in the exact list, using record equality, then
        // test the query as a substring of any of the three text fields. For example, "api" is an
        // exact hit on API, while GraphQL joins the partial list because its description contains
        // "API".
        var partial = allEntries.Where(e =>
            !exact.Contains(e) &&
            (e.Short.Contains(q, StringComparison.OrdinalIgnoreCase) ||
             e.Full.Contains(q,  StringComparison.OrdinalIgnoreCase) ||
             e.Description.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // Exact hits come first, then partial ones. Within each group the built-in rows keep their
        // table order and are followed by custom rows in file order.
        var results = exact.Concat(partial).ToList();

        // When nothing matches, the category names are offered as a hint so the user can switch to
        // the category mode.
        if (results.Count == 0)
        {
            items.Add(new LauncherItem($"'{q}' 약어를 찾을 수 없습니다",
                "카테고리: " + string.Join(", ", Categories), null, null, Symbol: "\uE946"));
            return Task.FromResult<IEnumerable<LauncherItem>>(items);
        }

        // 정확 일치가 1개이면 상세 표시
        if (exact.Count == 1)
        {
            // With exactly one exact hit, the detail view is shown and the partial matches are
            // dropped from the output, so "api" shows only API even though GraphQL also matched. A
            // custom entry that shares a built-in short form creates two exact hits and sends the
            // query to the list view instead.
            var e = exact[0];
            items.Add(new LauncherItem(
                Title: e.Short + "  =  " + e.Full,
                Subtitle: e.Description,
                Data: ("copy", e.Short + ": " + e.Full),
                Symbol: "\uE82D"));
            // Each detail row copies only its own value, while the title row copies "SHORT: Full".
            // The category row has no data, so executing it does nothing.
            items.Add(new LauncherItem("약어",   e.Short,       null, ("copy", e.Short), Symbol: "\uE82D"));
            items.Add(new LauncherItem("원문",   e.Full,        null, ("copy", e.Full), Symbol: "\uE82D"));
            items.Add(new LauncherItem("설명",   e.Description, null, ("copy", e.Description), Symbol: "\uE82D"));
            items.Add(new LauncherItem("카테고리", e.Category, null, null, Symbol: "\uE82D"));
        }
        else
        {
            // The header reports the full number of matches, while at most 30 rows follow it.
            items.Add(new LauncherItem($"'{q}' 검색 결과  {results.Count}개", "",
                null, null, Symbol: "\uE82D"));
            foreach (var e in results.Take(30))
                items.Add(MakeAbbrItem(e));
        }

        return Task.FromResult<IEnumerable<LauncherItem>>(items);
    }

    // ── 실행 ─────────────────────────────────────────────────────────────────

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct)
    {
        // Data is matched as a two-element tuple whose first value names the action. Items with
        // null or any other data fall through every branch, and nothing happens.
        if (item.Data is ("copy", string text))
        {
            try
            {
                // The WPF clipboard has to be used on the UI thread, so the call is marshalled
                // through the application dispatcher. Invoke waits for it to finish, so the
                // success notice appears only after the copy has run.
                System.Windows.Application.Current.Dispatcher.Invoke(
                    () => System.Windows.Clipboard.SetText(text));
                Services.NotificationService.Notify("Abbr", "클립보드에 복사했습니다.");
            }
            catch { Services.NotificationService.Notify("Abbr", "클립보드에 복사하지 못했습니다."); }
        }
        else if (item.Data is ("add", string payload))
        {
            // The limit of three matches the payload format built in GetItemsAsync, and the length
            // checks below supply empty text for any missing field.
            var parts = payload.Split('|', 3);
            // Loads through the throwing reader, so a damaged file stops the operation here
            // instead of being overwritten.
            var list  = LoadCustomForSave();
            // Removing any entry with the same short form before adding makes this an
            // insert-or-replace. Running "abbr add roi ..." again replaces the existing ROI, and
            // the new entry moves to the end of the list.
            list.RemoveAll(c => c.Short.Equals(parts[0], StringComparison.OrdinalIgnoreCase));
            list.Add(new CustomAbbr
            {
                Short       = parts[0].ToUpper(),
                Full        = parts.Length > 1 ? parts[1] : "",
                Description = parts.Length > 2 ? parts[2] : "",
            });
            // Writes the complete edited list back, replacing the previous file contents.
            SaveCustom(list);
            Services.NotificationService.Notify("약어", parts[0].ToUpper() + " 등록 완료");
        }
        else if (item.Data is ("del", string target))
        {
            var list = LoadCustomForSave();
            // Removes every custom entry whose short form matches, ignoring case; the built-in
            // table is untouched.
            list.RemoveAll(c => c.Short.Equals(target, StringComparison.OrdinalIgnoreCase));
            SaveCustom(list);
            // The completion notice is shown even when no entry matched and the list came back
            // unchanged.
            Services.NotificationService.Notify("약어", target.ToUpper() + " 삭제 완료");
        }
        // All the work above runs synchronously before the completed task is returned; the token
        // is not used.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shared row format for the home favorites, the category listing and multi-result search, so
    /// each of them copies "SHORT: Full" when executed.
    /// </summary>
    private static LauncherItem MakeAbbrItem(AbbrEntry e) => new(
        Title: e.Short,
        Subtitle: e.Full + "  ·  " + e.Description,
        Data: ("copy", e.Short + ": " + e.Full),
        Symbol: "\uE82D");
}
