/*
 * Tracks jobs in two lists: active jobs, newest first, and a history capped at twenty entries.
 * Upsert adds a job or refreshes an active one by id, and Complete moves an active job into
 * history with a final status. Both raise Changed after each change, and the read-only properties
 * return the live lists themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaRio.Services;

public sealed class BackgroundJobService
{
    public sealed class BackgroundJobState
    {
        public string Id { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Title { get; set; } = "";
        public string Summary { get; set; } = "";
        public string Status { get; set; } = "running";
        public DateTime StartedAt { get; set; } = DateTime.Now;
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
    }

    private readonly List<BackgroundJobState> _active = [];
    private readonly List<BackgroundJobState> _recent = [];

    public event Action? Changed;

    public IReadOnlyList<BackgroundJobState> ActiveJobs => _active;
    public IReadOnlyList<BackgroundJobState> RecentJobs => _recent;

    public void Upsert(string id, string kind, string title, string summary, string status = "running")
    {
        // Ids match without regard to case, so "Job1" and "job1" update the same entry; an update
        // keeps the original StartedAt.
        var existing = _active.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            // Inserting at index 0 keeps the newest job first.
            _active.Insert(0, new BackgroundJobState
            {
                Id = id,
                Kind = kind,
                Title = title,
                Summary = summary,
                Status = status,
                StartedAt = DateTime.Now,
                UpdatedAt = DateTime.Now,
            });
        }
        else
        {
            existing.Kind = kind;
            existing.Title = title;
            existing.Summary = summary;
            existing.Status = status;
            existing.UpdatedAt = DateTime.Now;
        }

        Changed?.Invoke();
    }

    public void Complete(string id, string? summary = null, string status = "completed")
    {
        var existing = _active.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        // Ids that are not active return here without raising Changed.
        if (existing is null)
            return;

        _active.Remove(existing);
        existing.Status = status;
        // A null or blank summary keeps the last one set by Upsert.
        if (!string.IsNullOrWhiteSpace(summary))
            existing.Summary = summary;
        existing.UpdatedAt = DateTime.Now;
        _recent.Insert(0, existing);
        // Trimming happens after the insert: with 21 entries, RemoveRange(20, 1) drops the oldest.
        if (_recent.Count > 20)
            _recent.RemoveRange(20, _recent.Count - 20);

        Changed?.Invoke();
    }
}
