/*
 * A modal window that collects a title plus either a URL or a note body. The mode is chosen
 * through ForUrl or ForNote. Finish hands the fields to KnowledgeDraft. A null result keeps the
 * window open with an error, while a draft sets DialogResult, and the caller then reads Draft.
 */
using System.Windows;
using System.Windows.Controls;
using Zendalin.Core.I18n;
using Zendalin.Core.Pages;
using Zendalin.Core.Profile;

namespace Zendalin.App.Pages;

/// <summary>
/// 知识库的"本地录入"窗口——网址与笔记两种入口共用。
///
/// 窗口只收输入并生成 <see cref="Draft"/>，不写库。
/// </summary>
public partial class KnowledgeAddDialog : Window
{
    private readonly bool isUrl;

    public static KnowledgeAddDialog ForUrl(Window owner) => new(true, owner);

    public static KnowledgeAddDialog ForNote(Window owner) => new(false, owner);

    public KnowledgeItem? Draft { get; private set; }

    /// <summary>
    /// In note mode the body box becomes a wrapping, multi-line editor 220 units tall.
    /// </summary>
    private KnowledgeAddDialog(bool url, Window owner)
    {
        InitializeComponent();
        Owner = owner;
        isUrl = url;
        Title = url ? KnowledgePageState.AddMenuTitles[0] : KnowledgePageState.AddMenuTitles[2];
        BodyLabel.Text = url ? L.T("网址") : L.T("正文");
        if (!url)
        {
            BodyBox.AcceptsReturn = true;
            BodyBox.TextWrapping = TextWrapping.Wrap;
            BodyBox.Height = 220;
        }

        // In URL mode the cursor starts in the body box, which holds the address. In note mode it
        // starts in the title box.
        Loaded += (_, _) => (isUrl ? BodyBox : TitleBox).Focus();
    }

    private void Finish(object? sender, RoutedEventArgs e)
    {
        // A fresh id is drawn on every attempt, including attempts that are then rejected.
        var id = KnowledgeDraft.NewId();
        Draft = isUrl
            ? KnowledgeDraft.FromUrl(id, TitleBox.Text, BodyBox.Text)
            : KnowledgeDraft.FromNote(id, TitleBox.Text, BodyBox.Text);
        // A null draft means the builder rejected the input. Draft stays null, so the caller gets
        // nothing.
        if (Draft is null)
        {
            ErrorText.Text = isUrl ? L.T("请填一个 http 或 https 开头的网址") : L.T("正文不能为空");
            return;
        }

        // Setting DialogResult closes the window opened with ShowDialog, which then returns true.
        DialogResult = true;
    }
}
