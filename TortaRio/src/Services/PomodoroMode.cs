/*
 * Idle, focus and break states of a Pomodoro timer.
 */
using System.Windows.Threading;
using TortaRio.Models;

namespace TortaRio.Services;

public enum PomodoroMode { Idle, Focus, Break }
