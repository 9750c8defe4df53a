/*
 * Builds the ribbon's look as a set of Avalonia styles added to a given Styles collection, each
 * pairing a selector with property setters. PopulateAvaloniaRibbon makes one style per control
 * class combination, and four private helpers assemble them: OfClass starts a type-and-class
 * selector, TemplatePresenter extends it into the button template's content presenter, Dynamic
 * makes a setter whose value is a dynamic resource, and CreateStyle wraps a selector and setters
 * into a Style. Colours mostly come from resource keys resolved when a control is styled, while
 * sizes, padding and corner radii are fixed numbers. The order of the Add calls matters where
 * styles overlap, because a later style in the same collection wins over an earlier one for the
 * same property.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    public partial class XamlPopulators
    {
        /// <summary>
        /// Appends every ribbon style to rootInstance in a fixed order; serviceProvider is accepted
        /// but not read here, and calling the method twice would add each style twice.
        /// </summary>
        public static void PopulateAvaloniaRibbon(IServiceProvider serviceProvider, Styles rootInstance)
        {
            // Thickness takes left, top, right, bottom, so (0,0,0,1) draws only a one-pixel bottom
            // line under the ribbon.
            rootInstance.Add(CreateStyle(OfClass(typeof(Border), "prisanix-ribbon"),
                Dynamic(Border.BackgroundProperty, "Prisanix.Ribbon.TabBg"),
                new Setter(Border.BorderBrushProperty, null) { Value = new DynamicResourceExtension("Prisanix.Ribbon.Border") },
                new Setter(Border.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 1d))));

            rootInstance.Add(CreateStyle(OfClass(typeof(Border), "prisanix-ribbon-tabs"),
                Dynamic(Border.BackgroundProperty, "Prisanix.Ribbon.Blue"),
                new Setter(Decorator.PaddingProperty, new Thickness(0d, 0d, 0d, 0d)),
                new Setter(Layoutable.MinHeightProperty, 28d)));

            rootInstance.Add(CreateStyle(OfClass(typeof(Button), "prisanix-ribbon-ops"),
                Dynamic(TemplatedControl.BackgroundProperty, "Prisanix.Ribbon.BlueDark"),
                Dynamic(TemplatedControl.ForegroundProperty, "Prisanix.Ribbon.ChromeForeground"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14d, 4d, 14d, 4d)),
                new Setter(Layoutable.MinHeightProperty, 28d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0d, 0d, 0d, 0d)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch)));

            // Hover colour is set on the ContentPresenter inside the button template, not on the
            // Button, so it styles the element that paints the button's face.
            rootInstance.Add(CreateStyle(TemplatePresenter(OfClass(typeof(Button), "prisanix-ribbon-ops", ":pointerover")),
                Dynamic(ContentPresenter.BackgroundProperty, "Prisanix.Ribbon.OpsHover")));

            rootInstance.Add(CreateStyle(OfClass(typeof(Button), "prisanix-ribbon-tab"),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                Dynamic(TemplatedControl.ForegroundProperty, "Prisanix.Ribbon.ChromeForeground"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12d, 4d, 12d, 4d)),
                new Setter(Layoutable.MinHeightProperty, 28d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0d, 0d, 0d, 0d)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch)));

            rootInstance.Add(CreateStyle(TemplatePresenter(OfClass(typeof(Button), "prisanix-ribbon-tab", ":pointerover")),
                Dynamic(ContentPresenter.BackgroundProperty, "Prisanix.Ribbon.BlueHover")));

            // A Button needs both the tab class and "selected" in its Classes to match; this is
            // added after the plain tab style so its background and foreground take over for the
            // selected tab.
            rootInstance.Add(CreateStyle(OfClass(typeof(Button), "prisanix-ribbon-tab", "selected"),
                Dynamic(TemplatedControl.BackgroundProperty, "Prisanix.Ribbon.ContentBg"),
                Dynamic(TemplatedControl.ForegroundProperty, "Prisanix.Ribbon.SelectedForeground"),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold)));

            // Added after the plain tab hover style, so a hovered selected tab keeps the content
            // background instead of turning to the hover colour, which makes it look joined to the
            // content area.
            rootInstance.Add(CreateStyle(TemplatePresenter(OfClass(typeof(Button), "prisanix-ribbon-tab", "selected", ":pointerover")),
                Dynamic(ContentPresenter.BackgroundProperty, "Prisanix.Ribbon.ContentBg")));

            rootInstance.Add(CreateStyle(OfClass(typeof(Button), "prisanix-ribbon-chrome"),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                Dynamic(TemplatedControl.ForegroundProperty, "Prisanix.Ribbon.ChromeForeground"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8d, 4d, 8d, 4d)),
                new Setter(Layoutable.MinWidthProperty, 28d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0d, 0d, 0d, 0d)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch)));

            rootInstance.Add(CreateStyle(TemplatePresenter(OfClass(typeof(Button), "prisanix-ribbon-chrome", ":pointerover")),
                Dynamic(ContentPresenter.BackgroundProperty, "Prisanix.Ribbon.BlueHover")));

            // Height, MinHeight and MaxHeight all set to 96 pin the content strip to exactly 96
            // pixels, and ClipToBounds cuts off any group content taller than that instead of
            // letting it draw outside.
            rootInstance.Add(CreateStyle(OfClass(typeof(Border), "prisanix-ribbon-content"),
                Dynamic(Border.BackgroundProperty, "Prisanix.Ribbon.ContentBg"),
                new Setter(Layoutable.HeightProperty, 96d),
                new Setter(Layoutable.MinHeightProperty, 96d),
                new Setter(Layoutable.MaxHeightProperty, 96d),
                new Setter(Decorator.PaddingProperty, new Thickness(2d, 0d, 2d, 0d)),
                new Setter(Visual.ClipToBoundsProperty, true)));

            // A right border of 1 pixel only gives each group a vertical divider on its right
            // side; MinWidth 72 keeps narrow groups from collapsing.
            rootInstance.Add(CreateStyle(OfClass(typeof(Border), "prisanix-ribbon-group"),
                Dynamic(Border.BorderBrushProperty, "Prisanix.Ribbon.Border"),
                new Setter(Border.BorderThicknessProperty, new Thickness(0d, 0d, 1d, 0d)),
                new Setter(Decorator.PaddingProperty, new Thickness(2d, 0d, 2d, 2d)),
                new Setter(Layoutable.MinWidthProperty, 72d)));

            rootInstance.Add(CreateStyle(OfClass(typeof(TextBlock), "prisanix-ribbon-group-title"),
                new Setter(TextBlock.FontSizeProperty, 10.5d),
                Dynamic(TextBlock.ForegroundProperty, "Prisanix.Ribbon.GroupTitle"),
                new Setter(Layoutable.MarginProperty, new Thickness(0d, 2d, 0d, 0d))));

            // The transparent 1-pixel border is kept so the hover style can colour it without the
            // button's size changing by a pixel.
            rootInstance.Add(CreateStyle(OfClass(typeof(Button), "prisanix-ribbon-button"),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(2d, 2d, 2d, 2d)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4d, 2d, 4d, 2d))));

            // Modifier styles for "large" and "compact" only change size, padding and alignment
            // and inherit everything else from the base button style above.
            rootInstance.Add(CreateStyle(OfClass(typeof(Button), "prisanix-ribbon-button", "large"),
                new Setter(Layoutable.MinWidthProperty, 64d),
                new Setter(Layoutable.MinHeightProperty, 68d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6d, 4d, 6d, 4d))));

            rootInstance.Add(CreateStyle(OfClass(typeof(Button), "prisanix-ribbon-button", "compact"),
                new Setter(Layoutable.MinHeightProperty, 24d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6d, 2d, 6d, 2d)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top)));

            // On hover both the presenter background and border brush change; the base style's
            // transparent 1-pixel border is what makes the border colour visible here.
            rootInstance.Add(CreateStyle(TemplatePresenter(OfClass(typeof(Button), "prisanix-ribbon-button", ":pointerover")),
                Dynamic(ContentPresenter.BackgroundProperty, "Prisanix.Ribbon.Hover"),
                Dynamic(ContentPresenter.BorderBrushProperty, "Prisanix.Ribbon.ButtonBorderHover")));

            // Added after the hover style, so while a button is pressed (and also hovered) its
            // background follows this style.
            rootInstance.Add(CreateStyle(TemplatePresenter(OfClass(typeof(Button), "prisanix-ribbon-button", ":pressed")),
                Dynamic(ContentPresenter.BackgroundProperty, "Prisanix.Ribbon.Pressed")));

            rootInstance.Add(CreateStyle(OfClass(typeof(Border), "prisanix-ribbon-ops-panel"),
                Dynamic(Border.BackgroundProperty, "Prisanix.Ribbon.OpsPanelBackground"),
                Dynamic(Border.BorderBrushProperty, "Prisanix.Ribbon.Border"),
                new Setter(Border.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)),
                new Setter(Decorator.PaddingProperty, new Thickness(4d, 4d, 4d, 4d)),
                new Setter(Layoutable.MinWidthProperty, 200d)));

            // Left content alignment lets menu-like items line up their text on the left edge
            // rather than centring it.
            rootInstance.Add(CreateStyle(OfClass(typeof(Button), "prisanix-ribbon-ops-item"),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0d, 0d, 0d, 0d)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8d, 6d, 8d, 6d)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left)));

            rootInstance.Add(CreateStyle(TemplatePresenter(OfClass(typeof(Button), "prisanix-ribbon-ops-item", ":pointerover")),
                Dynamic(ContentPresenter.BackgroundProperty, "Prisanix.Ribbon.Hover")));
        }

        /// <summary>
        /// Builds a selector for controls of exactly the given type carrying every listed class;
        /// names starting with ":" are treated by Avalonia as pseudo-classes, so
        /// ("prisanix-ribbon-tab", ":pointerover") matches a tab while the pointer is over it.
        /// </summary>
        private static Selector OfClass(Type type, params string[] classes)
        {
            // A null previous selector makes this the start of the chain.
            Selector selector = Selectors.OfType(null, type);
            // Each name narrows the match further; with no names the selector matches the type
            // alone.
            foreach (var name in classes)
            {
                selector = selector.Class(name);
            }
            return selector;
        }

        /// <summary>
        /// Extends an existing selector through the control's template to the ContentPresenter
        /// named PART_ContentPresenter, so styles target the template part rather than the control
        /// itself.
        /// </summary>
        private static Selector TemplatePresenter(Selector owner)
        {
            return owner.Template().OfType(typeof(ContentPresenter)).Name("PART_ContentPresenter");
        }

        /// <summary>
        /// Wraps a resource key in a DynamicResourceExtension so the value is looked up from the
        /// styled control's resources and follows later changes to that resource.
        /// </summary>
        private static Setter Dynamic(AvaloniaProperty property, string resourceKey)
        {
            return new Setter(property, new DynamicResourceExtension(resourceKey));
        }

        /// <summary>
        /// Creates one Style from a selector and its setters; with no setters the style still
        /// matches but changes nothing.
        /// </summary>
        private static Style CreateStyle(Selector selector, params SetterBase[] setters)
        {
            var style = new Style { Selector = selector };
            // Setters are added in the order passed, and the cast to StyleBase is how this code
            // reaches Add on the style.
            foreach (var setter in setters)
            {
                ((StyleBase)style).Add(setter);
            }
            return style;
        }
    }
}
