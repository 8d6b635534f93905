/*
 * Shows one icon for a payment channel. Alipay and WeChat use built-in bitmaps. A bank card shows
 * a remote logo when LogoUrl is set and a generic bank surface when it is not. Any other channel
 * shows the code-payment surface. UpdateVisual runs whenever Channel or LogoUrl changes and again
 * when the control is attached to the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;

namespace QuadaLio.Controls;

/// <summary>
/// 公共支付方式图标。为钱包和后续支付业务提供统一的视觉身份。
/// </summary>
public partial class WalletPaymentMethodIcon : UserControl
{
    /// <summary>
    /// Static, so both brand bitmaps load once when the type is first used and every instance
    /// shares them.
    /// </summary>
    private static readonly Bitmap AlipayIcon = LoadAsset("wallet_pay_alipay.png");
    private static readonly Bitmap WechatIcon = LoadAsset("wallet_pay_wechat.png");

    public static readonly StyledProperty<string> ChannelProperty =
        AvaloniaProperty.Register<WalletPaymentMethodIcon, string>(nameof(Channel), string.Empty);

    public static readonly StyledProperty<string> LogoUrlProperty =
        AvaloniaProperty.Register<WalletPaymentMethodIcon, string>(nameof(LogoUrl), string.Empty);

    public WalletPaymentMethodIcon()
    {
        InitializeComponent();
        PropertyChanged += (_, args) =>
        {
            // Other property changes are ignored, so only these two inputs redraw the icon.
            if (args.Property == ChannelProperty || args.Property == LogoUrlProperty) UpdateVisual();
        };
        // Reapplies the current values on attach, after the named parts are certain to exist.
        AttachedToVisualTree += (_, _) => UpdateVisual();
    }

    public string Channel
    {
        get => GetValue(ChannelProperty);
        set => SetValue(ChannelProperty, value);
    }

    public string LogoUrl
    {
        get => GetValue(LogoUrlProperty);
        set => SetValue(LogoUrlProperty, value);
    }

    private void UpdateVisual()
    {
        // Returns early if a property change arrives before the XAML named parts are assigned.
        if (BrandImage is null) return;
        // Hides all four surfaces first so that exactly one is left visible after the switch.
        BrandImage.IsVisible = false;
        RemoteLogoSurface.IsVisible = false;
        CodePaymentSurface.IsVisible = false;
        BankSurface.IsVisible = false;

        // Null or padded values are normalised, so " WeChat " matches "wechat" and null goes to
        // default.
        switch ((Channel ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "alipay":
                BrandImage.Source = AlipayIcon;
                BrandImage.IsVisible = true;
                break;
            case "wechat":
                BrandImage.Source = WechatIcon;
                BrandImage.IsVisible = true;
                break;
            // This guarded case must stay above the plain "bank_card" case. If it came after, the
            // remote logo would never be chosen.
            case "bank_card" when !string.IsNullOrWhiteSpace(LogoUrl):
                RemoteLogo.ImageUrl = LogoUrl;
                RemoteLogoSurface.IsVisible = true;
                break;
            case "bank_card":
                BankSurface.IsVisible = true;
                break;
            default:
                CodePaymentSurface.IsVisible = true;
                break;
        }
    }

    private static Bitmap LoadAsset(string fileName) =>
        new(AssetLoader.Open(new Uri(
            $"avares://QuadaLio.Presentation/Assets/Wallet/{fileName}")));
}
