/*
 * Opens a conversation's context menu from a row, either on a context request or on a right-button
 * press, and selects the row on a left-button press. Each path resolves the conversation behind
 * the sender or event source, then passes it and a position relative to
 * ConversationContextMenuHost to ShowConversationContextMenuAsync. Both context-request handlers
 * ignore requests arriving within 260 ms of _lastConversationContextMenuOpenedAt.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using QuadaLio.ViewModels;
using QuadaLio.Views;
using System;

namespace QuadaLio.Views
{
    public partial class ConversationListView : UserControl
    {
        private async void OnConversationRowContextRequested(object? sender, ContextRequestedEventArgs e)
        {
            // Resolves from the sender, the row itself; the list-level handler below resolves from
            // e.Source instead.
            if (!TryResolveConversationFromSource(sender, out var conversation))
            {
                return;
            }

            // The request is marked handled before the 260 ms check, so a suppressed request still
            // stops here.
            e.Handled = true;
            if ((DateTimeOffset.UtcNow - _lastConversationContextMenuOpenedAt).TotalMilliseconds < 260)
            {
                return;
            }

            if (!e.TryGetPosition(ConversationContextMenuHost, out var position))
            {
                // When the request carries no pointer position, the menu opens at the host's
                // top-left corner.
                position = new Point(0, 0);
            }

            await ShowConversationContextMenuAsync(conversation, position);
        }

        private async void OnConversationContextRequested(object? sender, ContextRequestedEventArgs e)
        {
            if (!TryResolveConversationFromSource(e.Source, out var conversation))
            {
                return;
            }

            e.Handled = true;
            if ((DateTimeOffset.UtcNow - _lastConversationContextMenuOpenedAt).TotalMilliseconds < 260)
            {
                return;
            }

            if (!e.TryGetPosition(ConversationContextMenuHost, out var position))
            {
                position = new Point(0, 0);
            }

            await ShowConversationContextMenuAsync(conversation, position);
        }

        /// <summary>
        /// 왼쪽 버튼으로 누르면 이 행을 선택하고, 오른쪽 버튼으로 누르면 컨텍스트 메뉴를 연다.
        /// </summary>
        private async void OnConversationRowPressed(object? sender, PointerPressedEventArgs e)
        {
            var point = e.GetCurrentPoint(sender as Control ?? this);
            // Either flag counts, so both the held-button state and the press transition select
            // the row.
            if (point.Properties.IsLeftButtonPressed || point.Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed)
            {
                // The selection is written only when it changes, keeping the view model and
                // ListBox in step.
                if (DataContext is ShellViewModel shell
                    && TryResolveConversationFromSource(sender, out var leftPressed)
                    && !ReferenceEquals(shell.SelectedConversation, leftPressed))
                {
                    shell.SelectedConversation = leftPressed;
                    ConversationListBox.SelectedItem = leftPressed;
                }
            }

            // Unlike the context-request handlers, a right press opens the menu without the 260 ms
            // check.
            if (!point.Properties.IsRightButtonPressed
                && point.Properties.PointerUpdateKind != PointerUpdateKind.RightButtonPressed)
            {
                return;
            }

            if (!TryResolveConversationFromSource(sender, out var conversation))
            {
                return;
            }

            e.Handled = true;
            await ShowConversationContextMenuAsync(conversation, e.GetPosition(ConversationContextMenuHost));
        }
    }
}
