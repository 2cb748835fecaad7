/*
 * Builds snapshot rows for the account page's channel list, one per visible channel of an
 * AccountPageState, copying title, bound value and bind-button visibility when each row is built,
 * so later state changes need a fresh call to All.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Zendalin.Core.Pages;

namespace Zendalin.App;

// One row of the account page's channel list.
public sealed class ChannelRow
{
    private readonly LoginChannel channel;
    private readonly string title;
    private readonly string value;
    private readonly Visibility showBindButton;

    private ChannelRow(LoginChannel channel, AccountPageState state)
    {
        this.channel = channel;
        title = AccountPageState.ChannelTitle(channel);
        // A null bound value means the channel is unbound and shows the shared unbound text.
        value = state.BoundValue(channel) ?? AccountPageState.UnboundText;
        showBindButton = VisibilityHelpers.ToVisibility(state.ShowBindButton(channel));
    }

    public LoginChannel Channel => channel;
    public string Title => title;
    public string Value => value;
    public Visibility BindVisibility => showBindButton;
    public string ActionTitle => BindFlowState.BindButtonTitle;

    /// <summary>
    /// Rows keep the order of VisibleChannels, and no visible channels gives an empty list.
    /// </summary>
    public static IReadOnlyList<ChannelRow> All(AccountPageState state) =>
        [.. state.VisibleChannels.Select(channel => new ChannelRow(channel, state))];
}
