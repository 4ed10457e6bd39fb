namespace TortaRio.Models;

/// <summary>저장된 창 배치 프로필.</summary>
public class WorkspaceProfile
{
    public string Name { get; set; } = "";
    public List<WindowSnapshot> Windows { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>프로필에 기록된 창 하나.</summary>
public class WindowSnapshot
{
    public string Exe { get; set; } = "";
    public string Title { get; set; } = "";
    public WindowRect Rect { get; set; } = new();
    /// <summary>Normal / Minimized / Maximized</summary>
    public string ShowCmd { get; set; } = "Normal";
    public int Monitor { get; set; }
}

/// <summary>창 위치와 크기 (픽셀).</summary>
public class WindowRect
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}
