/*
 * Offers the newer version: the update click downloads and unpacks the package off the UI thread
 * through UpgradeViewModel, then restarts the application, while a failure shows its message and
 * re-enables the button for another try. Cancel only raises CloseViewEvent and leaves the closing
 * to its listener.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Evmevik.Application.UploadBadgeOffline.ViewModel;

namespace Evmevik.Application.UploadBadgeOffline.Views;

/// <summary>
/// Shows the new version: update downloads and unpacks it and restarts into it; cancel closes.
/// </summary>
public partial class UpgradeView : UserControl
{
    private readonly UpgradeViewModel _upgradeViewModel;

    public event Action CloseViewEvent;

    public UpgradeView()
    {
        InitializeComponent();
        _upgradeViewModel = AppStartup.App.GetRequiredService<UpgradeViewModel>();
        DataContext = _upgradeViewModel;
    }

    private async void Update_OnClick(object sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = false;
        StatusText.Text = "正在下载...";
        try
        {
            // Download and unpack run on a pool thread so the window stays responsive, and the
            // restart runs back on the UI thread only after both succeed.
            await Task.Run(async () =>
            {
                await _upgradeViewModel.DownloadUpdateAsync();
                _upgradeViewModel.UnZipUpdate();
            });
            _upgradeViewModel.RestartApplication(false);
        }
        catch (Exception ex)
        {
            StatusText.Text = $"更新失败：{ex.Message}";
            UpdateButton.IsEnabled = true;
        }
    }

    private void Cancel_OnClick(object sender, RoutedEventArgs e)
    {
        CloseViewEvent?.Invoke();
    }
}
