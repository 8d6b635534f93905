/*
 * Paints a wallpaper behind chat chrome and can replace a control's brush resources with colours
 * from the chat appearance. While attached, the backdrop listens to ChatAppearanceManager.Changed
 * and rebuilds its wallpaper and tint brushes on each change. On every layout pass it records its
 * offset inside a wallpaper root, so a custom wallpaper lines up across several backdrops instead
 * of starting again at each one's corner. Setting the attached UsePalette property adds or removes
 * a nested ChromeResources dictionary on a control, and that dictionary rewrites a fixed set of
 * brush keys whenever the appearance changes.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.VisualTree;
using QuadaLio.Appearance;

namespace QuadaLio.Controls;

public sealed partial class ChatChromeBackdrop : Control {
   static ChatChromeBackdrop() {
      UsePaletteProperty = AvaloniaProperty.RegisterAttached<ChatChromeBackdrop, Control, bool>("UsePalette");
      ThemeSurfaceProperty = AvaloniaProperty.Register<ChatChromeBackdrop, bool>(nameof(ThemeSurface));
      AnchorProperty = AvaloniaProperty.Register<ChatChromeBackdrop, Control?>(nameof(Anchor));
      // Because this property inherits, every descendant reads the nearest ancestor's value, so
      // one SetWallpaperRoot call on a container aligns all backdrops inside it.
      WallpaperRootProperty =
         AvaloniaProperty.RegisterAttached<ChatChromeBackdrop, Control, Control?>("WallpaperRoot", inherits: true);
      IsFrostedProperty = AvaloniaProperty.Register<ChatChromeBackdrop, bool>(nameof(IsFrosted), true);
      // Adds a dictionary only when none is present, so setting true twice gives one dictionary;
      // on false the dictionary is disposed before removal, which drops its handlers on the owner
      // and on the static Changed event.
      UsePaletteProperty.Changed.AddClassHandler<Control>((control, _) => {
         var resources = control.Resources.MergedDictionaries;
         var provider = resources.OfType<ChromeResources>().FirstOrDefault();
         if (GetUsePalette(control) && provider == null)
            resources.Add(new ChromeResources(control));
         else if (!GetUsePalette(control) && provider != null) {
            provider.Dispose();
            resources.Remove(provider);
         }
      });
   }

   public static bool GetUsePalette(Control control) => control.GetValue(UsePaletteProperty);

   public static void SetUsePalette(Control control, bool value) => control.SetValue(UsePaletteProperty, value);

   public bool ThemeSurface {
      get => GetValue(ThemeSurfaceProperty);
      set => SetValue(ThemeSurfaceProperty, value);
   }

   public Control? Anchor {
      get => GetValue(AnchorProperty);
      set => SetValue(AnchorProperty, value);
   }

   public static Control? GetWallpaperRoot(Control control) => control.GetValue(WallpaperRootProperty);

   public static void SetWallpaperRoot(Control control, Control? root) =>
      control.SetValue(WallpaperRootProperty, root);

   public bool IsFrosted {
      get => GetValue(IsFrostedProperty);
      set => SetValue(IsFrostedProperty, value);
   }

   public ChatChromeBackdrop() {
      // The backdrop never takes pointer input from controls layered over it, and its drawing
      // stays within its own bounds.
      IsHitTestVisible = false;
      ClipToBounds = true;
   }

   protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
      base.OnPropertyChanged(change);
      // _wallpaper is non-null only between attach and detach, so changes made before attachment
      // do not trigger a fetch.
      if (change.Property == IsFrostedProperty || change.Property == ThemeSurfaceProperty) {
         if (_wallpaper != null)
            Refresh(null, EventArgs.Empty);
      }
   }

   protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
      base.OnAttachedToVisualTree(e);
      // Changed is a static event and keeps this control reachable until the handler is removed on
      // detach.
      ChatAppearanceManager.Changed += Refresh;
      LayoutUpdated += UpdateAlignment;
      Refresh(null, EventArgs.Empty);
   }

   protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
      ChatAppearanceManager.Changed -= Refresh;
      LayoutUpdated -= UpdateAlignment;
      // With the wallpaper cleared, Render draws nothing until the next attach runs Refresh again.
      _wallpaper = null;
      base.OnDetachedFromVisualTree(e);
   }

   private void Refresh(object? sender, EventArgs e) {
      // A "default" background makes Render fill its bounds with the wallpaper directly, with no
      // alignment and no tint.
      _custom = ChatAppearanceManager.Current.Background != "default";
      _wallpaper = ChatAppearanceManager.Wallpaper(
         ChatAppearanceManager.Current,
         ChatAppearanceManager.UserId,
         thumbnail: false, frosted: IsFrosted);
      _tint = ThemeSurface
                 ? ChatAppearanceManager.ApplicationThemeTint
                 : ChatAppearanceManager.ApplicationChromeTint;
      InvalidateVisual();
   }

   private void UpdateAlignment(object? sender, EventArgs e) {
      // WallpaperRoot wins over Anchor; with neither, the origin is (0,0) and the root size is the
      // backdrop's own size.
      var root = GetWallpaperRoot(this) ?? Anchor;
      // TranslatePoint yields null when there is no shared visual ancestor, and the origin then
      // falls back to zero.
      var origin = root == null ? default : this.TranslatePoint(new Point(), root) ?? default;
      var rootSize = root?.Bounds.Size ?? Bounds.Size;
      // LayoutUpdated fires often, so a redraw is requested only when the origin or the root size
      // has actually moved.
      if (origin == _origin && rootSize == _rootSize)
         return;
      _origin = origin;
      _rootSize = rootSize;
      InvalidateVisual();
   }

   public override void Render(DrawingContext context) {
      if (_wallpaper == null)
         return;
      var bounds = new Rect(Bounds.Size);
      using var clip = context.PushClip(bounds);
      if (_custom) {
         // Example: a backdrop at (40,120) inside an 800x600 root shifts by (-40,-120) and paints
         // the wallpaper over 800x600, so the clip shows only the slice that lies under the
         // backdrop; the tint then covers only the backdrop.
         using (context.PushTransform(Matrix.CreateTranslation(-_origin.X, -_origin.Y)))
            context.DrawRectangle(_wallpaper, null, new Rect(_rootSize));
         context.DrawRectangle(_tint, null, bounds);
      } else
         context.DrawRectangle(_wallpaper, null, bounds);
   }

   private sealed partial class ChromeResources : ResourceDictionary, IDisposable {
      /// <summary>
      /// Subscribes at once if the owner already has a visual root, otherwise waits for attachment;
      /// Refresh fills the keys in both cases.
      /// </summary>
      public ChromeResources(Control owner) {
         _owner = owner;
         owner.AttachedToVisualTree += Attach;
         owner.DetachedFromVisualTree += Detach;
         if (owner.GetVisualRoot() != null)
            Subscribe();
         Refresh(null, EventArgs.Empty);
      }

      private void Attach(object? sender, VisualTreeAttachmentEventArgs e) => Subscribe();

      private void Subscribe() {
         // The flag stops the handler from being added twice when Subscribe runs more than once
         // while attached.
         if (!_subscribed)
            ChatAppearanceManager.Changed += Refresh;
         _subscribed = true;
         Refresh(null, EventArgs.Empty);
      }

      private void Detach(object? sender, VisualTreeAttachmentEventArgs e) => Unsubscribe();

      private void Unsubscribe() {
         // Removing a handler that was never added does nothing, so this is harmless when not
         // subscribed.
         ChatAppearanceManager.Changed -= Refresh;
         _subscribed = false;
      }

      public void Dispose() {
         Unsubscribe();
         _owner.AttachedToVisualTree -= Attach;
         _owner.DetachedFromVisualTree -= Detach;
      }

      private void Refresh(object? sender, EventArgs e) {
         this["InkBrush"] = ChatAppearanceManager.ChromeInk;
         this["MutedInkBrush"] = ChatAppearanceManager.ChromeMuted;
         this["LineBrush"] = this["SubtleLineBrush"] = ChatAppearanceManager.ApplicationSeparator;
         this["CardBrush"] = this["PanelBrush"] = this["MenuBrush"] = ChatAppearanceManager.ChromePanel;
         this["InputBrush"] = this["SoftPanelBrush"] = this["InputFocusBrush"] =
            ChatAppearanceManager.ChromeControl;
         this["HoverBrush"] = this["PressedBrush"] = this["InputHoverBrush"] =
            ChatAppearanceManager.ChromeHover;
         this["BrandBlueBrush"] = this["BrandBlueDarkBrush"] = ChatAppearanceManager.ChromeAccent;
         this["BrandBlueSoftBrush"] = ChatAppearanceManager.ChromeControl;
         this["BrandBlueBorderBrush"] = ChatAppearanceManager.ApplicationSeparator;
         this["TextControlForeground"] = this["TextControlForegroundPointerOver"] =
            this["TextControlForegroundFocused"] = ChatAppearanceManager.ChromeInk;
         this["TextControlPlaceholderForeground"] =
            this["TextControlPlaceholderForegroundPointerOver"] =
               this["TextControlPlaceholderForegroundFocused"] =
                  this["TextControlPlaceholderForegroundDisabled"] =
                     this["TextControlForegroundDisabled"] = this["ButtonForegroundDisabled"] =
                        ChatAppearanceManager.ChromeMuted;
         this["ButtonBackgroundDisabled"] = ChatAppearanceManager.ChromeControl;
         this["ButtonBorderBrushDisabled"] = ChatAppearanceManager.ApplicationSeparator;
         // For the default background, each key is reset to the application's resource of the same
         // name, or removed when the application has none; the keys are copied first because the
         // loop changes the dictionary.
         if (ChatAppearanceManager.Current.Background == "default") {
            foreach (var key in Keys.OfType<string>().ToArray()) {
               if (Application.Current?.TryFindResource(key, out var resource) == true)
                  this[key] = resource;
               else
                  Remove(key);
            }
         }
      }
   }
}
