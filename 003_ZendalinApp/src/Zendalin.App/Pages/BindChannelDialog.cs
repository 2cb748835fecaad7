/*
 * Runs the bind-phone-or-email flow as a view over an immutable BindFlowState: every text change,
 * click and backend reply builds a new state with `with` or `Applied`, then Render copies its
 * derived flags onto the controls. Sending a code calls the backend for the chosen channel.
 * Binding first submits without merging. The merge button resubmits the same identifier and code
 * with merging allowed.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Zendalin.Core.Auth;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;

namespace Zendalin.App.Pages;

/// <summary>
/// 绑定手机号/邮箱。单一合并流程：发码→输码→绑定；若该手机号/邮箱已被另一个账户占用，
/// 改为「合并并绑定」。
/// 二段式：先 allowMerge=false，返回合并预览后再以 allowMerge=true 提交。
/// 状态机在 BindFlowState，这里只做视图（控件 + 布局 + AppServices）。
/// </summary>
public partial class BindChannelDialog : Window
{
    private readonly AppServices services = AppServices.Shared;

    /// <summary>
    /// The only copy of flow data. It is replaced whole, never changed in place, and Render reads
    /// nothing else.
    /// </summary>
    private BindFlowState state;

    private BindChannelDialog(LoginChannel channel, Window owner)
    {
        InitializeComponent();
        Owner = owner;
        // Starts with empty identifier and code, with the remaining flags false and the optional
        // values null.
        state = new BindFlowState(channel, "", "", false, false, null, null, false);
        base.Title = state.Title;
        identifierPlaceholder.Text = state.IdentifierPlaceholder;
        sendCodeButton.Content = BindFlowState.SendCodeTitle;
        bindButton.Content = BindFlowState.BindButtonTitle;
        mergeButton.Content = BindFlowState.MergeConfirmTitle;
        cancelButton.Content = BindFlowState.CancelButtonTitle;
        BrushHelpers.ApplyTextTone(errorText, true);
        // Rendering here makes the controls match the empty starting state before the window first
        // shows.
        Render();
        // Focus waits for Loaded so the box is part of the shown window when it takes focus.
        Loaded += delegate
        {
            identifierBox.Focus();
        };
    }

    public static BindChannelDialog For(LoginChannel channel, Window owner)
    {
        return new BindChannelDialog(channel, owner);
    }

    private void OnIdentifierChanged(object sender, TextChangedEventArgs e)
    {
        // Each keystroke is copied into state and re-rendered, so which buttons are enabled
        // follows the current input.
        state = state with
        {
            Identifier = identifierBox.Text
        };
        Render();
    }

    private void OnCodeChanged(object sender, TextChangedEventArgs e)
    {
        state = state with
        {
            Code = codeBox.Text
        };
        Render();
    }

    private async void OnSendCodeClick(object sender, RoutedEventArgs e)
    {
        // The busy flag and the cleared error are rendered before the request is awaited.
        SetState(state with
        {
            IsBusy = true,
            ErrorMessage = null
        });
        try
        {
            if (state.Channel == LoginChannel.Phone)
            {
                await services.Backend.RequestPhoneCodeAsync(state.TrimmedIdentifier);
            }
            else
            {
                await services.Backend.RequestEmailCodeAsync(state.TrimmedIdentifier);
            }
            // CodeSent is set only after the request succeeds, and only then does focus move to
            // the code box.
            SetState(state with
            {
                IsBusy = false,
                CodeSent = true
            });
            codeBox.Focus();
        }
        catch (Exception ex)
        {
            // Clearing IsBusy on failure lets the user retry, and the message is prefixed with the
            // localized "send failed" text.
            SetState(state with
            {
                IsBusy = false,
                ErrorMessage = PageErrors.Describe(ex, L.T("发送失败："))
            });
        }
    }

    private async void OnBindClick(object sender, RoutedEventArgs e)
    {
        await BindAsync(allowMerge: false);
    }

    private async void OnMergeClick(object sender, RoutedEventArgs e)
    {
        // The second step repeats the bind with merging allowed, after the first call has returned
        // a merge preview.
        await BindAsync(allowMerge: true);
    }

    private async Task BindAsync(bool allowMerge)
    {
        SetState(state with
        {
            IsBusy = true,
            ErrorMessage = null
        });
        try
        {
            // Every channel other than Phone is bound as email. Identifier and code are sent
            // trimmed.
            BindOutcome bindOutcome = ((state.Channel != LoginChannel.Phone) ? (await services.Backend.BindEmailAsync(state.TrimmedIdentifier, state.TrimmedCode, allowMerge)) : (await services.Backend.BindPhoneAsync(state.TrimmedIdentifier, state.TrimmedCode, allowMerge)));
            // The outcome is folded into state before the bound check, so a merge preview is
            // rendered even when the dialog stays open.
            SetState(state.Applied(bindOutcome));
            // DialogResult is set only when the outcome reports the channel as bound.
            if (bindOutcome.IsBound)
            {
                base.DialogResult = true;
            }
        }
        catch (Exception ex)
        {
            SetState(state with
            {
                IsBusy = false,
                ErrorMessage = PageErrors.Describe(ex, L.T("绑定失败："))
            });
        }
    }

    /// <summary>
    /// Pairs each replacement with a Render, so the controls never show a stale state.
    /// </summary>
    private void SetState(BindFlowState next)
    {
        state = next;
        Render();
    }

    private void Render()
    {
        identifierBox.IsEnabled = state.IsIdentifierEditable;
        codeBox.IsEnabled = state.IsCodeEditable;
        sendCodeButton.IsEnabled = state.CanSendCode;
        bindButton.IsEnabled = state.CanSubmit;
        identifierPlaceholder.Visibility = VisibilityHelpers.ToVisibility(state.ShowIdentifierPlaceholder);
        codePlaceholder.Visibility = VisibilityHelpers.ToVisibility(state.ShowCodePlaceholder);
        mergeSection.Visibility = VisibilityHelpers.ToVisibility(state.ShowMergeSection);
        mergeButton.Visibility = VisibilityHelpers.ToVisibility(state.ShowMergeButton);
        mergeMessage.Text = state.MergeMessage;
        // A null error is shown as an empty string.
        errorText.Text = state.ErrorMessage ?? "";
        errorText.Visibility = VisibilityHelpers.ToVisibility(state.ShowError);
    }
}
