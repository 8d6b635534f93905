/*
 * Shows a fixed-size window for one wallet bill. It opens with placeholder text, then on Opened
 * finds the ShellViewModel through its owner, loads the bill and replaces its Content with the
 * laid-out detail. Any failure replaces the Content with a message instead, either a fixed text or
 * the exception's text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using QuadaLio.Localization;
using QuadaLio.Shared;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

public partial class ChatWorkspaceView
{
    /// <summary>
    /// Shows one wallet bill: loads it through the shell of the owner window and lays it out with
    /// BuildPaymentBillDetailContent.
    /// </summary>
    private sealed class PaymentBillDetailDialog : Window
    {
        /// <summary>
        /// The bill to load. It is set once in the constructor and read only by LoadAsync.
        /// </summary>
        private readonly string _billId;

        public PaymentBillDetailDialog(string billId)
        {
            _billId = billId;
            Width = 420;
            Height = 640;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Title = LocalizedText.T("账单详情");
            Content = new TextBlock
            {
                Text = LocalizedText.T("加载中"),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            // Loading starts on Opened rather than in the constructor, because FindShell needs
            // Owner.
            Opened += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            var shell = FindShell();
            if (shell is null)
            {
                // Without a shell there is nothing to load from, so the failure text is shown at
                // once.
                Content = Message(LocalizedText.T("账单加载失败"));
                return;
            }

            try
            {
                var bill = await shell.LoadPaymentBillDetailAsync(_billId);
                Content = BuildPaymentBillDetailContent(bill, this);
            }
            catch (Exception ex)
            {
                AppDebugLog.Exception("wallet.bill.detail", ex);
                // The exception's own message is shown when it has text; a blank message falls
                // back to the fixed failure text.
                Content = Message(string.IsNullOrWhiteSpace(ex.Message) ? LocalizedText.T("账单加载失败") : ex.Message);
            }
        }

        /// <summary>
        /// The shell is the data context of the chat workspace inside the owner window.
        /// </summary>
        private ShellViewModel? FindShell()
        {
            if (Owner is not Visual owner)
            {
                return null;
            }

            // The owner's own DataContext is checked first, before searching the owner's visual
            // tree.
            if (owner is Control { DataContext: ShellViewModel direct })
            {
                return direct;
            }

            // Otherwise the first ChatWorkspaceView under the owner whose DataContext is a
            // ShellViewModel supplies the shell. When there is none, the result is null.
            return owner.GetVisualDescendants()
                .OfType<ChatWorkspaceView>()
                .Select(view => view.DataContext)
                .OfType<ShellViewModel>()
                .FirstOrDefault();
        }

        private static Control Message(string text) => new TextBlock
        {
            Text = text,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(24),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
    }
}
