using System.Windows;
using Zendalin.Core.I18n;
using Zendalin.Core.Input;
using Zendalin.Core.Pages;

namespace Zendalin.App.Pages;

/// <summary>麦克风选择弹窗：第一项跟随系统默认设备，其余是当前能用的录音设备。</summary>
public partial class MicrophonePickerDialog : Window
{
    private readonly IReadOnlyList<string> microphones;
    private readonly Action<string?> onChosen;

    private MicrophonePickerDialog(Window? owner, IReadOnlyList<string> microphones, string? defaultName,
        string selection, Action<string?> onChosen)
    {
        InitializeComponent();
        // WPF throws when Owner is a window that has never been shown. A hidden owner gives no
        // useful placement, so such a dialog is centred on screen.
        if (owner is { IsVisible: true })
        {
            Owner = owner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        this.microphones = microphones;
        this.onChosen = onChosen;
        Title = SettingsPageState.MicrophoneRowTitle;
        titleText.Text = SettingsPageState.MicrophoneRowTitle;
        subtitleText.Text = SettingsPageState.MicrophoneRowSubtitle;
        // Item 0 is always the automatic (system default) entry. Real devices therefore sit one
        // index higher than in `microphones`.
        microphoneList.Items.Add(string.IsNullOrWhiteSpace(defaultName)
            ? SettingsPageState.MicrophoneAutomaticTitle
            : $"{SettingsPageState.MicrophoneAutomaticTitle} · {defaultName}");
        foreach (var name in microphones)
        {
            microphoneList.Items.Add(name);
        }
        // 系统默认(-1)落在第一项。
        microphoneList.SelectedIndex = AudioDeviceSelection.ResolveIndex(microphones, selection) + 1;
        cancelButton.Content = L.T("取消");
        confirmButton.Content = L.T("好");
    }

    /// <summary>选中后回调设备名；选「自动」回调 null。</summary>
    public static MicrophonePickerDialog Create(Window? owner, IReadOnlyList<string> microphones, string? defaultName,
        string selection, Action<string?> onChosen) =>
        new(owner, microphones, defaultName, selection, onChosen);

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        // Undoes the offset of one. Automatic (0) gives -1 and no selection (-1) gives -2; both
        // call back null.
        var index = microphoneList.SelectedIndex - 1;
        onChosen(index >= 0 ? microphones[index] : null);
        DialogResult = true;
    }
}
