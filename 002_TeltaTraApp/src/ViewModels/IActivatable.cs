using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using TeltaTra.App.Model;
using TeltaTra.App.Services;
using TeltaTra.Core.BMP;
using TeltaTra.Core.Data;
using TeltaTra.Core.MusicXml;
using TeltaTra.Core.Notation;
using TeltaTra.Core.Scores;
using TeltaTra.Core.Sync;

namespace TeltaTra.App.ViewModels;

/// <summary>
/// Screens implement this so they can be activated and deactivated as they come and go.
/// </summary>
public interface IActivatable
{
    void Activate();
    void Deactivate();
}
