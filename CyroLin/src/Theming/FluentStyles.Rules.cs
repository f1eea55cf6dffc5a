/*
 * Builds the application's global Avalonia style rules in code and appends them to a styles
 * collection. Each rule pairs a type-and-class selector with setters that either carry a fixed
 * value or a dynamic lookup of a named theme resource, so most brushes and font families follow
 * the active theme. Variant rules (status classes, "on", "selected", pseudo-classes) are added
 * after their base rule so they override it. Small helpers build the style objects, the two setter
 * kinds and a shared chip-content selector prefix.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CyroLin.Theming;

/// <summary>
/// Global styles shared by every view: typography classes, surfaces (cards, groups, dialogs),
/// banners and chips with status variants, buttons, navigation items, caption buttons and inputs.
/// All colours and fonts are looked up as dynamic theme resources.
/// </summary>
public partial class FluentStyles : Styles
{
    /// <summary>
    /// Appends the rules to the given collection in source order. Order matters: when two matching
    /// rules set the same property on one control, the later rule wins. So each variant rule must
    /// stay below its base rule, e.g. "banner ok" below "banner", or the base rule would overwrite
    /// the variant's brush.
    /// </summary>
    private static void BuildStyles(FluentStyles styles)
    {
        // Root, windows and popups
        styles.Add(Rule(x => x.Is<UserControl>().Class("vnRoot"),
            Resource(TemplatedControl.FontFamilyProperty, "VnFontFamily"),
            Resource(TemplatedControl.ForegroundProperty, "VnTextBrush"),
            Resource(TemplatedControl.BackgroundProperty, "VnRootBrush"),
            Value(TemplatedControl.FontSizeProperty, 14d)));

        // The selector lambda is not used here; default(Selector) starts each branch from no prior
        // selector, which is the same starting point the lambda argument gives. Popup roots and
        // overlay popup hosts are matched by type so text shown in popups also gets the theme font
        // family.
        styles.Add(Rule(_ => Selectors.Or(
                default(Selector).OfType<PopupRoot>(),
                default(Selector).OfType<OverlayPopupHost>()),
            Resource(TemplatedControl.FontFamilyProperty, "VnFontFamily")));

        // Windows get only the font family; foreground, background and size come from the "vnRoot"
        // rule on the hosted user control.
        styles.Add(Rule(x => x.OfType<Window>(),
            Resource(TemplatedControl.FontFamilyProperty, "VnFontFamily")));

        // Text roles
        styles.Add(Rule(x => x.OfType<TextBlock>().Class("pageTitle"),
            Resource(TextBlock.FontFamilyProperty, "VnDisplayFontFamily"),
            Value(TextBlock.FontSizeProperty, 28d),
            Value(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Value(Layoutable.MarginProperty, new Thickness(0, 0, 0, 4))));

        // Class names are matched together with the control type, so "caption" on a TextBlock and
        // "caption" on a Button pick different rules below without clashing.
        styles.Add(Rule(x => x.OfType<TextBlock>().Class("appBarTitle"),
            Value(TextBlock.FontSizeProperty, 20d),
            Value(TextBlock.FontWeightProperty, FontWeight.SemiBold)));

        // The 14 px top and 6 px bottom margin keeps a group header closer to the content it
        // introduces than to the block above it.
        styles.Add(Rule(x => x.OfType<TextBlock>().Class("groupHeader"),
            Value(TextBlock.FontSizeProperty, 14d),
            Value(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Value(Layoutable.MarginProperty, new Thickness(0, 14, 0, 6))));

        styles.Add(Rule(x => x.OfType<TextBlock>().Class("itemTitle"),
            Value(TextBlock.FontSizeProperty, 14d),
            Value(TextBlock.TextWrappingProperty, TextWrapping.Wrap)));

        // Secondary line under "itemTitle": smaller (12 vs 14) and muted, and it wraps as well.
        styles.Add(Rule(x => x.OfType<TextBlock>().Class("itemSub"),
            Value(TextBlock.FontSizeProperty, 12d),
            Resource(TextBlock.ForegroundProperty, "VnTextMutedBrush"),
            Value(TextBlock.TextWrappingProperty, TextWrapping.Wrap)));

        styles.Add(Rule(x => x.OfType<TextBlock>().Class("overline"),
            Value(TextBlock.FontSizeProperty, 12d),
            Resource(TextBlock.ForegroundProperty, "VnTextMutedBrush")));

        // "state" and "timer" are both centred horizontally, so they line up when stacked.
        styles.Add(Rule(x => x.OfType<TextBlock>().Class("state"),
            Value(TextBlock.FontSizeProperty, 20d),
            Value(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Value(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center)));

        styles.Add(Rule(x => x.OfType<TextBlock>().Class("timer"),
            Value(TextBlock.FontSizeProperty, 14d),
            Resource(TextBlock.ForegroundProperty, "VnTextMutedBrush"),
            Value(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center)));

        styles.Add(Rule(x => x.OfType<TextBlock>().Class("statLabel"),
            Value(TextBlock.FontSizeProperty, 12d),
            Resource(TextBlock.ForegroundProperty, "VnTextMutedBrush")));

        styles.Add(Rule(x => x.OfType<TextBlock>().Class("statValue"),
            Value(TextBlock.FontSizeProperty, 18d),
            Value(TextBlock.FontWeightProperty, FontWeight.SemiBold)));

        styles.Add(Rule(x => x.OfType<TextBlock>().Class("body"),
            Value(TextBlock.FontSizeProperty, 14d),
            Value(TextBlock.TextWrappingProperty, TextWrapping.Wrap)));

        styles.Add(Rule(x => x.OfType<TextBlock>().Class("caption"),
            Value(TextBlock.FontSizeProperty, 12d),
            Resource(TextBlock.ForegroundProperty, "VnTextMutedBrush"),
            Value(TextBlock.TextWrappingProperty, TextWrapping.Wrap)));

        // Key/value pairs: the key keeps the normal text brush and the value is muted and
        // right-aligned, both centred vertically so rows of different heights line up.
        styles.Add(Rule(x => x.OfType<TextBlock>().Class("kvKey"),
            Value(TextBlock.FontSizeProperty, 14d),
            Value(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        styles.Add(Rule(x => x.OfType<TextBlock>().Class("kvValue"),
            Value(TextBlock.FontSizeProperty, 14d),
            Resource(TextBlock.ForegroundProperty, "VnTextMutedBrush"),
            Value(TextBlock.TextAlignmentProperty, TextAlignment.Right),
            Value(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            Value(TextBlock.TextWrappingProperty, TextWrapping.Wrap)));

        // Error text takes its colour from a theme resource, so it changes with the theme like
        // other text.
        styles.Add(Rule(x => x.OfType<TextBlock>().Class("errorText"),
            Resource(TextBlock.ForegroundProperty, "VnErrorBrush"),
            Value(TextBlock.FontSizeProperty, 13d),
            Value(TextBlock.TextWrappingProperty, TextWrapping.Wrap)));

        styles.Add(Rule(x => x.OfType<TextBlock>().Class("dialogTitle"),
            Value(TextBlock.FontSizeProperty, 20d),
            Value(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Value(TextBlock.TextWrappingProperty, TextWrapping.Wrap)));

        styles.Add(Rule(x => x.OfType<TextBlock>().Class("dialogText"),
            Value(TextBlock.FontSizeProperty, 14d),
            Value(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            Resource(TextBlock.ForegroundProperty, "VnTextBrush")));

        // "headline" matches "pageTitle" in font, size and weight but wraps and adds no bottom
        // margin.
        styles.Add(Rule(x => x.OfType<TextBlock>().Class("headline"),
            Resource(TextBlock.FontFamilyProperty, "VnDisplayFontFamily"),
            Value(TextBlock.FontSizeProperty, 28d),
            Value(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Value(TextBlock.TextWrappingProperty, TextWrapping.Wrap)));

        // A comma-separated family list; the first family found on the system is used, with the
        // generic monospace family as the last fallback.
        styles.Add(Rule(x => x.OfType<TextBlock>().Class("mono"),
            Value(TextBlock.FontFamilyProperty, new FontFamily("Cascadia Mono, Consolas, monospace"))));

        // Icons
        styles.Add(Rule(x => x.OfType<PathIcon>(),
            Value(Layoutable.WidthProperty, 16d),
            Value(Layoutable.HeightProperty, 16d)));

        // Binds an icon's foreground to the Foreground of the nearest enclosing Button, so icons
        // follow their button's colour. For example, a close caption button set to white on hover
        // turns its icon white too. Later rules such as "lead" and "muted" set Foreground directly
        // and, being added later, win over this binding.
        styles.Add(Rule(x => x.OfType<Button>().Descendant().OfType<PathIcon>(),
            Value(TemplatedControl.ForegroundProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
            })));

        // Overrides the 16 px default size from the PathIcon rule above, because it is added
        // later.
        styles.Add(Rule(x => x.OfType<PathIcon>().Class("lead"),
            Value(Layoutable.WidthProperty, 20d),
            Value(Layoutable.HeightProperty, 20d),
            Resource(TemplatedControl.ForegroundProperty, "VnTextBrush"),
            Value(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        // Also added after the button binding, so a muted icon stays muted inside a button.
        styles.Add(Rule(x => x.OfType<PathIcon>().Class("muted"),
            Resource(TemplatedControl.ForegroundProperty, "VnTextMutedBrush")));

        // Surfaces
        styles.Add(Rule(x => x.OfType<Border>().Class("card"),
            Resource(Border.BackgroundProperty, "VnCardBrush"),
            Resource(Border.BorderBrushProperty, "VnStrokeBrush"),
            Value(Border.BorderThicknessProperty, new Thickness(1)),
            Value(Border.CornerRadiusProperty, new CornerRadius(6)),
            Value(Decorator.PaddingProperty, new Thickness(16, 13, 16, 13))));

        // Same frame as "card" but with its own background resource and 1 px less vertical padding
        // (12 vs 13).
        styles.Add(Rule(x => x.OfType<Border>().Class("stat"),
            Resource(Border.BackgroundProperty, "VnStatBrush"),
            Resource(Border.BorderBrushProperty, "VnStrokeBrush"),
            Value(Border.BorderThicknessProperty, new Thickness(1)),
            Value(Border.CornerRadiusProperty, new CornerRadius(6)),
            Value(Decorator.PaddingProperty, new Thickness(16, 12, 16, 12))));

        // No padding: the content inside a group provides its own spacing, for example "kvRow"
        // with 16/12 padding.
        styles.Add(Rule(x => x.OfType<Border>().Class("group"),
            Resource(Border.BackgroundProperty, "VnGroupBrush"),
            Resource(Border.BorderBrushProperty, "VnStrokeBrush"),
            Value(Border.BorderThicknessProperty, new Thickness(1)),
            Value(Border.CornerRadiusProperty, new CornerRadius(6))));

        // 12 + 12 px of padding plus content must reach at least 48 px, so short rows keep a
        // consistent height.
        styles.Add(Rule(x => x.OfType<Border>().Class("kvRow"),
            Value(Decorator.PaddingProperty, new Thickness(16, 12, 16, 12)),
            Value(Layoutable.MinHeightProperty, 48d)));

        // A 1 px high border whose background is the line itself. It needs a parent that stretches
        // it horizontally to be visible.
        styles.Add(Rule(x => x.OfType<Border>().Class("divider"),
            Value(Layoutable.HeightProperty, 1d),
            Resource(Border.BackgroundProperty, "VnDividerBrush")));

        // Like a card, but taller (minimum 66 px) and with a 4 px bottom margin so stacked rows
        // keep a gap.
        styles.Add(Rule(x => x.OfType<Border>().Class("settingRow"),
            Resource(Border.BackgroundProperty, "VnCardBrush"),
            Resource(Border.BorderBrushProperty, "VnStrokeBrush"),
            Value(Border.BorderThicknessProperty, new Thickness(1)),
            Value(Border.CornerRadiusProperty, new CornerRadius(6)),
            Value(Decorator.PaddingProperty, new Thickness(16, 11, 16, 11)),
            Value(Layoutable.MinHeightProperty, 66d),
            Value(Layoutable.MarginProperty, new Thickness(0, 0, 0, 4))));

        // Only the top and left edges get a stroke, and only the top-left corner is rounded (8),
        // so the page area reads as inset from the top and left.
        styles.Add(Rule(x => x.OfType<Border>().Class("pageHost"),
            Resource(Border.BackgroundProperty, "VnPageBrush"),
            Resource(Border.BorderBrushProperty, "VnStrokeBrush"),
            Value(Border.BorderThicknessProperty, new Thickness(1, 1, 0, 0)),
            Value(Border.CornerRadiusProperty, new CornerRadius(8, 0, 0, 0))));

        // The shadow is parsed once from a fixed string here and is not a theme resource, so it
        // stays the same in every theme. MaxWidth 420 caps dialog width.
        styles.Add(Rule(x => x.OfType<Border>().Class("dialog"),
            Resource(Border.BackgroundProperty, "VnDialogBrush"),
            Resource(Border.BorderBrushProperty, "VnStrokeBrush"),
            Value(Border.BorderThicknessProperty, new Thickness(1)),
            Value(Border.CornerRadiusProperty, new CornerRadius(8)),
            Value(Decorator.PaddingProperty, new Thickness(24)),
            Value(Layoutable.MaxWidthProperty, 420d),
            Value(Border.BoxShadowProperty, BoxShadows.Parse("0 8 32 0 #40000000"))));

        // ClipToBounds makes the 3 px corner radius clip the child image. Otherwise the child
        // would draw square corners over the rounded border.
        styles.Add(Rule(x => x.OfType<Border>().Class("flag"),
            Value(Border.CornerRadiusProperty, new CornerRadius(3)),
            Value(Visual.ClipToBoundsProperty, true),
            Value(Layoutable.WidthProperty, 30d),
            Value(Layoutable.HeightProperty, 21d),
            Value(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        // Banners
        styles.Add(Rule(x => x.OfType<Border>().Class("banner"),
            Resource(Border.BackgroundProperty, "VnInfoContainerBrush"),
            Resource(Border.BorderBrushProperty, "VnStrokeBrush"),
            Value(Border.BorderThicknessProperty, new Thickness(1)),
            Value(Border.CornerRadiusProperty, new CornerRadius(4)),
            Value(Decorator.PaddingProperty, new Thickness(14, 9, 14, 9)),
            Value(Layoutable.MinHeightProperty, 44d)));

        // Default banner icon colour. The ok, warn and err rules that follow replace it because
        // they come later.
        styles.Add(Rule(x => x.OfType<Border>().Class("banner").Descendant().OfType<PathIcon>().Class("bannerIcon"),
            Resource(TemplatedControl.ForegroundProperty, "VnAccentBrush"),
            Value(Layoutable.WidthProperty, 18d),
            Value(Layoutable.HeightProperty, 18d)));

        // Status variants need both classes on the same Border, e.g. Classes="banner ok". Only the
        // background changes; border and padding come from the base banner rule.
        styles.Add(Rule(x => x.OfType<Border>().Class("banner").Class("ok"),
            Resource(Border.BackgroundProperty, "VnOkContainerBrush")));

        // Pairs with the background rule above; each status sets its container background and its
        // icon colour in two separate rules.
        styles.Add(Rule(x => x.OfType<Border>().Class("banner").Class("ok").Descendant().OfType<PathIcon>().Class("bannerIcon"),
            Resource(TemplatedControl.ForegroundProperty, "VnOkBrush")));

        styles.Add(Rule(x => x.OfType<Border>().Class("banner").Class("warn"),
            Resource(Border.BackgroundProperty, "VnWarnContainerBrush")));

        styles.Add(Rule(x => x.OfType<Border>().Class("banner").Class("warn").Descendant().OfType<PathIcon>().Class("bannerIcon"),
            Resource(TemplatedControl.ForegroundProperty, "VnWarnBrush")));

        styles.Add(Rule(x => x.OfType<Border>().Class("banner").Class("err"),
            Resource(Border.BackgroundProperty, "VnErrorContainerBrush")));

        styles.Add(Rule(x => x.OfType<Border>().Class("banner").Class("err").Descendant().OfType<PathIcon>().Class("bannerIcon"),
            Resource(TemplatedControl.ForegroundProperty, "VnErrorBrush")));

        // Title and text inside a banner share 14 px. They differ only in that the title is
        // semi-bold and the text wraps.
        styles.Add(Rule(x => x.OfType<Border>().Class("banner").Descendant().OfType<TextBlock>().Class("bannerTitle"),
            Value(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Value(TextBlock.FontSizeProperty, 14d)));

        styles.Add(Rule(x => x.OfType<Border>().Class("banner").Descendant().OfType<TextBlock>().Class("bannerText"),
            Value(TextBlock.FontSizeProperty, 14d),
            Value(TextBlock.TextWrappingProperty, TextWrapping.Wrap)));

        // Chips
        styles.Add(Rule(x => x.OfType<Border>().Class("chip"),
            Value(Border.CornerRadiusProperty, new CornerRadius(4)),
            Value(Decorator.PaddingProperty, new Thickness(10, 4, 10, 4)),
            Value(Border.BorderThicknessProperty, new Thickness(1)),
            Resource(Border.BorderBrushProperty, "VnStrokeBrush"),
            Resource(Border.BackgroundProperty, "VnCardBrush"),
            Value(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        // Every TextBlock anywhere inside a chip becomes 13 px and muted, with no class needed on
        // the text itself.
        styles.Add(Rule(x => x.OfType<Border>().Class("chip").Descendant().OfType<TextBlock>(),
            Value(TextBlock.FontSizeProperty, 13d),
            Resource(TextBlock.ForegroundProperty, "VnTextMutedBrush")));

        styles.Add(Rule(x => x.OfType<Border>().Class("chip").Descendant().OfType<PathIcon>(),
            Resource(TemplatedControl.ForegroundProperty, "VnTextMutedBrush")));

        // Status chips swap only the background. The text and icon colour comes from the matching
        // ChipContent rule right after.
        styles.Add(Rule(x => x.OfType<Border>().Class("chip").Class("ok"),
            Resource(Border.BackgroundProperty, "VnOkContainerBrush")));

        // TextElement.ForegroundProperty is the property TextBlock and templated controls share as
        // owners, so one setter colours both the text and the icon. This rule is added after the
        // generic chip-content rule, so the status brush wins over the muted one.
        styles.Add(Rule(_ => Selectors.Or(
                ChipContent("ok").OfType<TextBlock>(),
                ChipContent("ok").OfType<PathIcon>()),
            Resource(TextElement.ForegroundProperty, "VnOkBrush")));

        styles.Add(Rule(x => x.OfType<Border>().Class("chip").Class("warn"),
            Resource(Border.BackgroundProperty, "VnWarnContainerBrush")));

        styles.Add(Rule(_ => Selectors.Or(
                ChipContent("warn").OfType<TextBlock>(),
                ChipContent("warn").OfType<PathIcon>()),
            Resource(TextElement.ForegroundProperty, "VnWarnBrush")));

        // "err" and "expired" chips look identical: both share the error container background here
        // and the error brush below.
        styles.Add(Rule(_ => Selectors.Or(
                default(Selector).OfType<Border>().Class("chip").Class("err"),
                default(Selector).OfType<Border>().Class("chip").Class("expired")),
            Resource(Border.BackgroundProperty, "VnErrorContainerBrush")));

        // Four branches: text and icon for each of the two status classes.
        styles.Add(Rule(_ => Selectors.Or(
                ChipContent("err").OfType<TextBlock>(),
                ChipContent("err").OfType<PathIcon>(),
                ChipContent("expired").OfType<TextBlock>(),
                ChipContent("expired").OfType<PathIcon>()),
            Resource(TextElement.ForegroundProperty, "VnErrorBrush")));

        // Radio marks
        styles.Add(Rule(x => x.OfType<Border>().Class("radio"),
            Value(Layoutable.WidthProperty, 20d),
            Value(Layoutable.HeightProperty, 20d),
            Value(Border.CornerRadiusProperty, new CornerRadius(10)),
            Value(Border.BorderThicknessProperty, new Thickness(1)),
            Resource(Border.BorderBrushProperty, "VnTextMutedBrush"),
            Value(Border.BackgroundProperty, Brushes.Transparent),
            Value(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        // A zero border plus the accent fill turns the outlined 20 px circle (radius 10 = half of
        // 20) into a filled dot.
        styles.Add(Rule(x => x.OfType<Border>().Class("radio").Class("on"),
            Value(Border.BorderThicknessProperty, new Thickness(0)),
            Resource(Border.BackgroundProperty, "VnAccentBrush")));

        // Child() matches only a direct child Ellipse. The dot is hidden until the "on" rule below
        // makes it visible.
        styles.Add(Rule(x => x.OfType<Border>().Class("radio").Child().OfType<Ellipse>(),
            Value(Layoutable.WidthProperty, 8d),
            Value(Layoutable.HeightProperty, 8d),
            Resource(Shape.FillProperty, "VnOnAccentBrush"),
            Value(Visual.IsVisibleProperty, false)));

        // Must stay after the rule above, which hides the dot. Added later, it wins and shows the
        // dot only for "radio on".
        styles.Add(Rule(x => x.OfType<Border>().Class("radio").Class("on").Child().OfType<Ellipse>(),
            Value(Visual.IsVisibleProperty, true)));

        // Buttons
        styles.Add(Rule(_ => Selectors.Or(
                default(Selector).OfType<Button>().Class("accent"),
                default(Selector).OfType<Button>().Class("pillButton")),
            Resource(TemplatedControl.BackgroundProperty, "VnAccentBrush"),
            Resource(TemplatedControl.ForegroundProperty, "VnOnAccentBrush"),
            Value(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x14000000)),
            Value(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
            Value(TemplatedControl.PaddingProperty, new Thickness(16, 5, 16, 5))));

        // "outlined" and "tonal" get the same look. The accent button rule above uses a fixed
        // translucent bottom border instead of a theme brush.
        styles.Add(Rule(_ => Selectors.Or(
                default(Selector).OfType<Button>().Class("outlined"),
                default(Selector).OfType<Button>().Class("tonal")),
            Resource(TemplatedControl.BackgroundProperty, "VnTonalBrush"),
            Resource(TemplatedControl.ForegroundProperty, "VnOnTonalBrush"),
            Resource(TemplatedControl.BorderBrushProperty, "VnOutlineBrush"),
            Value(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            Value(TemplatedControl.PaddingProperty, new Thickness(14, 5, 14, 5))));

        // "subtle", "link" and "hint" all have a transparent background. They differ in foreground
        // brush, padding and, for "hint", size.
        styles.Add(Rule(x => x.OfType<Button>().Class("subtle"),
            Value(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            Resource(TemplatedControl.ForegroundProperty, "VnTextBrush"),
            Value(TemplatedControl.PaddingProperty, new Thickness(10, 5, 10, 5))));

        styles.Add(Rule(x => x.OfType<Button>().Class("link"),
            Value(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            Resource(TemplatedControl.ForegroundProperty, "VnAccentTextBrush"),
            Value(TemplatedControl.PaddingProperty, new Thickness(10, 5, 10, 5))));

        // With padding 3 and the 14 px icon set just below, the button is 14 + 3 + 3 = 20 px high.
        // A corner radius of 10 makes it a circle, and MinHeight 0 lets it shrink below the
        // default button height.
        styles.Add(Rule(x => x.OfType<Button>().Class("hint"),
            Value(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            Resource(TemplatedControl.ForegroundProperty, "VnTextMutedBrush"),
            Value(TemplatedControl.PaddingProperty, new Thickness(3)),
            Value(Layoutable.MinHeightProperty, 0d),
            Value(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
            Value(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        // Added after the button icon rule, so hint icons are 14 px instead of the default 16.
        styles.Add(Rule(x => x.OfType<Button>().Class("hint").Descendant().OfType<PathIcon>(),
            Value(Layoutable.WidthProperty, 14d),
            Value(Layoutable.HeightProperty, 14d)));

        // The -4 px horizontal margin cancels the 4 px padding, so the lead icon stays in line
        // with nearby content while the hover area grows. The 20 px lead icon plus padding gives
        // 28 px, and a radius of 20 exceeds half of that, so the shape is fully rounded.
        styles.Add(Rule(x => x.OfType<Button>().Class("leadHint"),
            Value(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            Value(TemplatedControl.PaddingProperty, new Thickness(4)),
            Value(Layoutable.MarginProperty, new Thickness(-4, 0, -4, 0)),
            Value(Layoutable.MinHeightProperty, 0d),
            Value(TemplatedControl.CornerRadiusProperty, new CornerRadius(20)),
            Value(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        // Restates the text brush for lead icons in these buttons, which the button icon binding
        // would otherwise compete with.
        styles.Add(Rule(x => x.OfType<Button>().Class("leadHint").Descendant().OfType<PathIcon>().Class("lead"),
            Resource(TemplatedControl.ForegroundProperty, "VnTextBrush")));

        // Power button and halo
        styles.Add(Rule(x => x.OfType<Button>().Class("power"),
            Value(Layoutable.WidthProperty, 200d),
            Value(Layoutable.HeightProperty, 200d),
            Value(TemplatedControl.CornerRadiusProperty, new CornerRadius(100)),
            Value(TemplatedControl.PaddingProperty, new Thickness(0)),
            Resource(TemplatedControl.BackgroundProperty, "VnPowerBrush"),
            Resource(TemplatedControl.ForegroundProperty, "VnOnPowerBrush")));

        // Swaps both brushes while "on". A CornerRadius of 100, half of the 200 px size, makes the
        // button a circle in either state.
        styles.Add(Rule(x => x.OfType<Button>().Class("power").Class("on"),
            Resource(TemplatedControl.BackgroundProperty, "VnPowerOnBrush"),
            Resource(TemplatedControl.ForegroundProperty, "VnOnPowerOnBrush")));

        // Overrides both the 16 px default and the binding-free size, making the glyph 52 px
        // inside the 200 px button.
        styles.Add(Rule(x => x.OfType<Button>().Class("power").Descendant().OfType<PathIcon>(),
            Value(Layoutable.WidthProperty, 52d),
            Value(Layoutable.HeightProperty, 52d)));

        styles.Add(Rule(x => x.OfType<Button>().Class("power").Descendant().OfType<TextBlock>(),
            Value(TextBlock.FontSizeProperty, 14d),
            Value(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Value(TextBlock.LetterSpacingProperty, 0.4)));

        // The halo is 222 px, 22 px wider than the 200 px power button, so it shows an 11 px ring
        // on each side when both are centred on the same point.
        styles.Add(Rule(x => x.OfType<Ellipse>().Class("halo"),
            Value(Layoutable.WidthProperty, 222d),
            Value(Layoutable.HeightProperty, 222d),
            Resource(Shape.FillProperty, "VnPowerHaloBrush")));

        // Mirrors the power button's "on" class; the halo and the button need the class set
        // separately.
        styles.Add(Rule(x => x.OfType<Ellipse>().Class("halo").Class("on"),
            Resource(Shape.FillProperty, "VnPowerOnHaloBrush")));

        // List rows and card buttons
        styles.Add(Rule(x => x.OfType<Button>().Class("serverRow"),
            Resource(TemplatedControl.BackgroundProperty, "VnCardBrush"),
            Resource(TemplatedControl.BorderBrushProperty, "VnStrokeBrush"),
            Value(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            Value(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
            Value(TemplatedControl.PaddingProperty, new Thickness(16, 10, 16, 10)),
            Value(Layoutable.MinHeightProperty, 60d),
            Value(Layoutable.MarginProperty, new Thickness(0, 0, 0, 4)),
            Value(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            Value(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            Value(TemplatedControl.FontWeightProperty, FontWeight.Normal)));

        // Class(":disabled") matches the pseudo-class Avalonia sets while the button is disabled,
        // dimming the row to 70 % opacity.
        styles.Add(Rule(x => x.OfType<Button>().Class("serverRow").Class(":disabled"),
            Value(Visual.OpacityProperty, 0.7)));

        // Like "serverRow" without the minimum height and bottom margin. Both stretch their
        // content horizontally so rows can span the full width.
        styles.Add(Rule(x => x.OfType<Button>().Class("cardButton"),
            Resource(TemplatedControl.BackgroundProperty, "VnCardBrush"),
            Resource(TemplatedControl.BorderBrushProperty, "VnStrokeBrush"),
            Value(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            Value(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
            Value(TemplatedControl.PaddingProperty, new Thickness(16, 13, 16, 13)),
            Value(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            Value(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            Value(TemplatedControl.FontWeightProperty, FontWeight.Normal)));

        // Navigation
        styles.Add(Rule(x => x.OfType<Button>().Class("navItem"),
            Value(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            Resource(TemplatedControl.ForegroundProperty, "VnTextBrush"),
            Value(Layoutable.HeightProperty, 36d),
            Value(Layoutable.MinHeightProperty, 36d),
            Value(TemplatedControl.PaddingProperty, new Thickness(0)),
            Value(Layoutable.MarginProperty, new Thickness(0, 1, 0, 1)),
            Value(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            Value(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            Value(TemplatedControl.FontWeightProperty, FontWeight.Normal),
            Value(Visual.ClipToBoundsProperty, true)));

        // Only the background changes when selected; the accent indicator is shown by the rule for
        // the selected indicator further down.
        styles.Add(Rule(x => x.OfType<Button>().Class("navItem").Class("selected"),
            Resource(TemplatedControl.BackgroundProperty, "VnNavSelectedBrush")));

        // A 3 × 16 px accent bar on the left, hidden by default. The selected rule below, added
        // later, shows it.
        styles.Add(Rule(x => x.OfType<Button>().Class("navItem").Descendant().OfType<Border>().Class("indicator"),
            Value(Layoutable.WidthProperty, 3d),
            Value(Layoutable.HeightProperty, 16d),
            Value(Border.CornerRadiusProperty, new CornerRadius(2)),
            Resource(Border.BackgroundProperty, "VnAccentBrush"),
            Value(Visual.IsVisibleProperty, false),
            Value(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
            Value(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        styles.Add(Rule(x => x.OfType<Button>().Class("navItem").Class("selected").Descendant().OfType<Border>().Class("indicator"),
            Value(Visual.IsVisibleProperty, true)));

        // Navigation icons are 18 px, overriding the 16 px default from the earlier icon rule.
        styles.Add(Rule(x => x.OfType<Button>().Class("navItem").Descendant().OfType<PathIcon>(),
            Value(Layoutable.WidthProperty, 18d),
            Value(Layoutable.HeightProperty, 18d)));

        // Inside a DockPanel with class "compact", every TextBlock in a nav item is hidden,
        // leaving only the icons.
        styles.Add(Rule(x => x.OfType<DockPanel>().Class("compact").Descendant().OfType<Button>().Class("navItem").Descendant().OfType<TextBlock>(),
            Value(Visual.IsVisibleProperty, false)));

        // Window caption buttons
        styles.Add(Rule(x => x.OfType<Button>().Class("caption"),
            Value(Layoutable.WidthProperty, 46d),
            Value(Layoutable.HeightProperty, 32d),
            Value(Layoutable.MinHeightProperty, 32d),
            Value(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
            Value(TemplatedControl.PaddingProperty, new Thickness(0)),
            Value(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            Resource(TemplatedControl.ForegroundProperty, "VnTextBrush"),
            Value(InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow))));

        // Caption glyphs are 10 px inside the 46 × 32 px buttons.
        styles.Add(Rule(x => x.OfType<Button>().Class("caption").Descendant().OfType<PathIcon>(),
            Value(Layoutable.WidthProperty, 10d),
            Value(Layoutable.HeightProperty, 10d)));

        // Both pseudo-class and classes must match: a "caption close" button under the pointer.
        // Fixed brushes are used here, so this hover colour does not follow the theme. The icon
        // turns white too through the button icon binding.
        styles.Add(Rule(x => x.OfType<Button>().Class("caption").Class("close").Class(":pointerover"),
            Value(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFC42B1C)),
            Value(TemplatedControl.ForegroundProperty, Brushes.White)));

        // Template() reaches into the button's control template and fades its Border named
        // PART_State to zero opacity only while the close button is hovered.
        styles.Add(Rule(x => x.OfType<Button>().Class("caption").Class("close").Class(":pointerover")
                .Template().OfType<Border>().Name("PART_State"),
            Value(Visual.OpacityProperty, 0d)));

        // Inputs and meters
        styles.Add(Rule(_ => Selectors.Or(
                default(Selector).OfType<TextBox>().Class("field"),
                default(Selector).OfType<TextBox>().Class("search")),
            Value(TemplatedControl.FontSizeProperty, 14d),
            Value(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
            Value(Layoutable.MinHeightProperty, 32d),
            Value(TemplatedControl.PaddingProperty, new Thickness(10, 6, 10, 6))));

        // Added after the shared field/search rule: search boxes also keep a width between 280 and
        // 520 px and align left instead of stretching.
        styles.Add(Rule(x => x.OfType<TextBox>().Class("search"),
            Value(Layoutable.MaxWidthProperty, 520d),
            Value(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
            Value(Layoutable.MinWidthProperty, 280d)));

        // A 4 px bar. Setting MinHeight to 4 too lets it go below the control's default minimum,
        // and the radius of 2 rounds the ends fully.
        styles.Add(Rule(x => x.OfType<ProgressBar>().Class("meter"),
            Value(Layoutable.HeightProperty, 4d),
            Value(Layoutable.MinHeightProperty, 4d),
            Value(TemplatedControl.CornerRadiusProperty, new CornerRadius(2)),
            Resource(TemplatedControl.ForegroundProperty, "VnAccentBrush"),
            Resource(TemplatedControl.BackgroundProperty, "VnDividerBrush")));

        // Page layout
        styles.Add(Rule(x => x.OfType<StackPanel>().Class("page"),
            Value(Layoutable.MarginProperty, new Thickness(36, 26, 36, 28)),
            Value(StackPanel.SpacingProperty, 6d),
            Value(Layoutable.MaxWidthProperty, 1000d),
            Value(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch)));

        // "cards" uses the same 6 px spacing as "page", so nested card lists keep the page rhythm.
        styles.Add(Rule(x => x.OfType<StackPanel>().Class("cards"),
            Value(StackPanel.SpacingProperty, 6d)));
    }

    /// <summary>Selector prefix for content inside a chip of the given status.</summary>
    private static Selector ChipContent(string status) =>
        default(Selector).OfType<Border>().Class("chip").Class(status).Descendant();

    /// <summary>
    /// Takes the selector as a function so call sites can write either x.OfType… or
    /// Selectors.Or(…). Setters are copied into the new style in the order given.
    /// </summary>
    private static Style Rule(Func<Selector?, Selector> selector, params SetterBase[] setters)
    {
        // The Style constructor calls the function with no prior selector, which is why lambdas
        // that ignore the argument and start from default(Selector) work the same way.
        var style = new Style(selector);
        // When a style sets the same property twice, the later setter is the one added last here.
        foreach (var setter in setters)
            style.Setters.Add(setter);
        return style;
    }

    /// <summary>
    /// The same value object is shared by every control the rule matches, for example one Cursor or
    /// brush instance.
    /// </summary>
    private static Setter Value(AvaloniaProperty property, object value) => new(property, value);

    /// <summary>
    /// Wraps the key in a dynamic resource, so the property resolves from the nearest resources
    /// when applied and updates when that resource changes, as on a theme switch. A key that is not
    /// found is not checked here.
    /// </summary>
    private static Setter Resource(AvaloniaProperty property, string key) =>
        new(property, new DynamicResourceExtension(key));
}
