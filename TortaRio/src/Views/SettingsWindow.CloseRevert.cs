/*
 * Closing the window without a save runs a stored revert callback, which rolls back settings
 * previewed while the window was open.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using TortaRio.Models;
using TortaRio.Services;
using TortaRio.Services.Agent;
using TortaRio.Themes;
using TortaRio.ViewModels;
// ReSharper disable InconsistentNaming

namespace TortaRio.Views;

public partial class SettingsWindow : Window
{
    protected override void OnClosed(EventArgs e)
    {
        // The revert runs before base.OnClosed raises the Closed event, so it has finished before
        // any Closed handlers run.
        if (!_saved) _revertCallback();
        base.OnClosed(e);
    }
}
