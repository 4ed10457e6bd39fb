/*
 * Lists the states a sub-agent run can report.
 */
using TortaRio.Services;

namespace TortaRio.Services.Agent;

public enum SubAgentRunStatus
{
    Started,
    /// <summary>
    /// Running shares Started's value, so both are 0 and compare equal.
    /// </summary>
    Running = Started,
    Completed,
    Failed
}
