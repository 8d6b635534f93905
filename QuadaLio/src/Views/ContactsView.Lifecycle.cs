/*
 * Ties the view's friend-request subscription to its time on screen: it subscribes on load and
 * unsubscribes on unload, passing the view instance to the bus each time.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using QuadaLio.Infrastructure.Events;

namespace QuadaLio.Views;

/// <summary>
/// 联系人视图 - 重构版
/// 职责：
/// 1. 初始化联系人服务
/// 2. 订阅好友请求事件
/// 3. 微信风格左右分离布局
/// </summary>
public partial class ContactsView : UserControl
{
    /// <summary>
    /// 列表的虚拟化面板模板
    /// </summary>
    private static readonly ITemplate<Panel?> ContactListItemsPanel =
        new FuncTemplate<Panel?>(() => new VirtualizingStackPanel
        {
            CacheLength = 1.25
        });

    public ContactsView()
    {
        InitializeComponent();
        Loaded += ContactsView_Loaded;
        Unloaded += ContactsView_Unloaded;
    }

    /// <summary>
    /// Unsubscribing first means that a second Loaded with no Unloaded in between does not depend
    /// on the earlier registration already being gone.
    /// </summary>
    private void ContactsView_Loaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // 设置联系人事件处理器
        ContactEventBus.Unsubscribe(this);

        // 订阅好友请求事件
        ContactEventBus.Subscribe<FriendRequestEvent>(OnFriendRequestReceived, this);
    }

    private void ContactsView_Unloaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ContactEventBus.Unsubscribe(this);
    }

    /// <summary>
    /// Only writes the request's username and display name to debug output; nothing on screen
    /// changes.
    /// </summary>
    private void OnFriendRequestReceived(FriendRequestEvent e)
    {
        // 收到好友请求，显示提示
        System.Diagnostics.Debug.WriteLine($"[ContactsView] 收到好友请求: {e.Username} - {e.DisplayName}");
    }
}
