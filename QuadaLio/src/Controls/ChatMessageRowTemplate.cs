/*
 * Builds the control for one chat message row. ChatMessageBodyTemplateSelector checks a message's
 * kind flags in a fixed order to pick a body template, falling back to StandardTemplate.
 * ChatMessageRowTemplate builds the row from RowTemplate, reusing an existing control when that
 * template supports recycling. It then finds the ContentControl named MessageBody in the row and
 * sets its ContentTemplate to BodyTemplate. Any data that is not a ChatMessageItemViewModel gets
 * null from both types.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.VisualTree;
using QuadaLio.ViewModels;

namespace QuadaLio.Controls;

public sealed partial class ChatMessageBodyTemplateSelector
{
    public Control? Build(object? param)
    {
        if (param is not ChatMessageItemViewModel message)
        {
            return null;
        }

        // If no template is chosen, no control is built and null is returned.
        return SelectTemplate(message)?.Build(param);
    }

    public bool Match(object? data)
    {
        return data is ChatMessageItemViewModel;
    }

    /// <summary>
    /// The first true flag wins, so a message flagged both media and file gets MediaTemplate. Each
    /// kind falls back to StandardTemplate when its own template is null.
    /// </summary>
    private IDataTemplate? SelectTemplate(ChatMessageItemViewModel message)
    {
        if (message.IsNoticeCardMessage)
        {
            return NoticeCardTemplate ?? StandardTemplate;
        }
        if (message.IsMediaMessage)
        {
            return MediaTemplate ?? StandardTemplate;
        }
        if (message.IsVoiceMessage)
        {
            return VoiceTemplate ?? StandardTemplate;
        }
        if (message.IsFileMessage)
        {
            return FileTemplate ?? StandardTemplate;
        }
        if (message.IsRedPacketMessage)
        {
            return RedPacketTemplate ?? StandardTemplate;
        }
        if (message.IsTransferMessage)
        {
            return TransferTemplate ?? StandardTemplate;
        }
        if (message.IsCardMessage)
        {
            return CardTemplate ?? StandardTemplate;
        }
        if (message.IsCallMessage)
        {
            return CallTemplate ?? StandardTemplate;
        }
        if (message.IsForwardBundleMessage)
        {
            return ForwardBundleTemplate ?? StandardTemplate;
        }
        if (message.IsGomokuMessage)
        {
            return GomokuTemplate ?? StandardTemplate;
        }

        return StandardTemplate;
    }
}

public sealed partial class ChatMessageRowTemplate : IRecyclingDataTemplate
{
    public bool Match(object? data)
    {
        return data is ChatMessageItemViewModel;
    }

    public Control? Build(object? param)
    {
        return Build(param, null);
    }

    public Control? Build(object? param, Control? existing)
    {
        // Other data returns here, before the null checks, so those checks throw only when a real
        // message is being built.
        if (!Match(param))
        {
            return null;
        }

        ArgumentNullException.ThrowIfNull(RowTemplate);
        ArgumentNullException.ThrowIfNull(BodyTemplate);

        var row = RowTemplate is IRecyclingDataTemplate recyclingRowTemplate
            ? recyclingRowTemplate.Build(param, existing)
            : RowTemplate.Build(param);

        // SingleOrDefault throws if more than one ContentControl is named MessageBody. A null row
        // also ends up at the exception below.
        var messageBody = row?
            .GetVisualDescendants()
            .OfType<ContentControl>()
            .SingleOrDefault(control => control.Name == "MessageBody");

        if (messageBody == null)
        {
            throw new InvalidOperationException("Chat message row requires a MessageBody content control.");
        }

        // This is set on every build, recycled rows included.
        messageBody.ContentTemplate = BodyTemplate;
        return row;
    }
}
