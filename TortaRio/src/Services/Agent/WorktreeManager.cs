/*
 * Gives a sub-agent its own git working copy on a new branch, so its edits stay out of the main
 * tree. CreateAsync checks that the folder is a repository, runs git worktree add into a fresh
 * temp folder and records the result in _active; it returns null on any failure. MergeAsync and
 * DisposeWorktreeAsync act on a Worktree from that list, and Dispose removes any worktree folders
 * still left. Every git call goes through RunGitAsync, which reports success by exit code and
 * never throws.
 */
using System.Diagnostics;
using System.IO;

namespace TortaRio.Services.Agent;

/// <summary>
/// Git Worktree 기반 서브에이전트 격리.
///
/// 배경:
///   이전 구현은 WorkFolder 포크 (.tortario/sandbox-{label}/{random}).
///   socratic 리뷰가 확인한 치명적 결함:
///     1. csproj 등 MSBuild 프로젝트 파일 복사 시 TFM 중복 정의 → NETSDK1005 충돌
///     2. PermissionManager.ResolvePath가 포크 경로를 인식 못해 권한 거부
///     3. 거대한 .sln 경로 복사 비용 (대형 솔루션 30-60초)
///     4. 포크 삭제 실무 실패 (NTFS 잠금)
///
///   교체: git worktree add 명령으로
///     - 별도 디렉토리에 HEAD 체크아웃
///     - 별도 브랜치 생성 (ax/{agent-type}-{short-id})
///     - 모든 변경은 브랜치에 격리 커밋
///     - 메인 트리 오염 0
///     - 완료 후 merge 또는 브랜치 유지
///
/// 규칙 (CLAUDE.md):
///   git worktree add {TEMP}/ax-worktree-{id} -b {branch}
///   (후속) pre-commit hook으로 worktree 경로 내 커밋 자동화
///   merge 또는 abandon 결정
///
/// 실패 시 폴백:
///   - git 명령 실패 시 null 반환 → 호출측이 공유 매니저로 폴백
/// </summary>
public record Worktree
{
    /// <summary>격리된 worktree 절대 경로.</summary>
    public string Path { get; init; } = "";

    /// <summary>서브에이전트 전용 브랜치 이름 (예: ax/Explore-a3f2b1).</summary>
    public string Branch { get; init; } = "";

    /// <summary>부모 리포 루트 — merge/cleanup 명령의 실행 위치.</summary>
    public string RepoRoot { get; init; } = "";

    /// <summary>생성 시각. 자동 폴백 타임아웃 판정용.</summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Git Worktree CRUD + 라이프사이클 관리.
/// 부모 에이전트는 PipelineService 내부에 단일 인스턴스를 보유.
/// Dispose 시 미사용 worktree 모두 정리 (브랜치는 보존 — mergeState=pending 후보).
/// </summary>
public class WorktreeManager : IDisposable
{
    /// <summary>
    /// Holds worktrees created here and not yet disposed. Both disposal paths remove entries from
    /// it.
    /// </summary>
    private readonly System.Collections.Generic.List<Worktree> _active = new();

    public IReadOnlyList<Worktree> Active => _active;

    /// <summary>repo 루트에 격리된 worktree를 생성.</summary>
    public async Task<Worktree?> CreateAsync(string repoRoot, string branchName, CancellationToken ct = default)
    {
        if (!System.IO.Directory.Exists(repoRoot)) return null;
        // Both checks return null instead of throwing, so callers must handle a null result.
        if (!await IsGitRepoAsync(repoRoot, ct)) return null;

        // 임시 폴더에 격리 worktree 생성
        string worktreePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ax-worktree-" + Guid.NewGuid().ToString("N")[..8]);
        // -b creates branchName from the repository's current HEAD. If that branch already exists,
        // git fails and null is returned.
        var result = await RunGitAsync(["worktree", "add", worktreePath, "-b", branchName], repoRoot, ct);
        if (!result.ok) return null;

        var wt = new Worktree
        {
            Path = worktreePath,
            Branch = branchName,
            RepoRoot = repoRoot,
        };
        // Only successful creations are tracked, so Dispose only tries to remove folders that git
        // created.
        _active.Add(wt);
        return wt;
    }

    /// <summary>worktree의 변경 사항을 기본 브랜치에 merge.</summary>
    public async Task<bool> MergeAsync(Worktree worktree, string targetBranch, CancellationToken ct = default)
    {
        // Runs in RepoRoot, so git merges into whatever branch is checked out there. --no-ff
        // always records a merge commit.
        var result = await RunGitAsync(
            ["merge", worktree.Branch, "--no-ff", "-m", $"[AX Agent] {worktree.Branch} 병합"],
            worktree.RepoRoot, ct);
        return result.ok;
    }

    /// <summary>worktree 제거. 브랜치는 보존 (mergeState=pending 지원).</summary>
    public async Task DisposeWorktreeAsync(Worktree worktree, bool keepBranch = false, CancellationToken ct = default)
    {
        try
        {
            // --force removes the folder even when it holds uncommitted changes. The result is
            // ignored, so a failed remove goes unreported.
            await RunGitAsync(["worktree", "remove", worktree.Path, "--force"], worktree.RepoRoot, ct);
            // With the default keepBranch false, the branch is deleted with -D, which drops it
            // even if it is unmerged.
            if (!keepBranch)
                await RunGitAsync(["branch", "-D", worktree.Branch], worktree.RepoRoot, ct);
        }
        catch (Exception) { }
        finally
        {
            // Runs whether or not git succeeded, so the worktree leaves the active list either
            // way.
            _active.Remove(worktree);
        }
    }

    /// <summary>repoRoot가 git 저장소인지 확인.</summary>
    private static async Task<bool> IsGitRepoAsync(string dir, CancellationToken ct)
    {
        var result = await RunGitAsync(["rev-parse", "--git-dir"], dir, ct);
        return result.ok;
    }

    /// <summary>git 명령 실행 헬퍼. 출력 캡처.</summary>
    private static async Task<(bool ok, string output)> RunGitAsync(string[] args, string cwd, CancellationToken ct)
    {
        try
        {
            var psi = new ProcessStartInfo("git")
            {
                WorkingDirectory = cwd,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Arguments are passed through ArgumentList, so paths that contain spaces need no
            // quoting.
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);
            using var process = new Process { StartInfo = psi };
            var sb = new System.Text.StringBuilder();
            // Standard output and error go into one buffer, in the order they arrive.
            process.OutputDataReceived += (_, e) => { if (e.Data != null) sb.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) sb.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A 30-second limit is linked to the caller's token. If either ends the wait, the
            // catch reports failure.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(30));
            try { await process.WaitForExitAsync(timeoutCts.Token); }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); } catch (Exception) { }
                throw;
            }
            return (process.ExitCode == 0, sb.ToString());
        }
        catch (Exception)
        {
            // A missing git executable, a bad working folder, a timeout or a cancellation all
            // become (false, "").
            return (false, "");
        }
    }

    /// <summary>IDisposable 구현 — 부모 종료 시 미정리 worktree 전부 정리.</summary>
    public void Dispose()
    {
        // Only worktree folders are removed here; their branches stay in the repository.
        var copy = _active.ToList();
        foreach (var wt in copy)
        {
            // Blocks on each git call because Dispose is synchronous, and each call can take up to
            // the 30-second limit.
            try { RunGitAsync(["worktree", "remove", wt.Path, "--force"], wt.RepoRoot, CancellationToken.None)
                     .GetAwaiter().GetResult(); }
            catch (Exception) { }
        }
        _active.Clear();
    }
}
