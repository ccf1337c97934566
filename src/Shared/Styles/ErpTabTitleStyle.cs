/*
 * Restyles Avalonia tab headers by reducing each header to its text and rebuilding it as a rounded
 * box with a label, coloured by whether the tab is selected. Calling ApplyTo on a window finds its
 * tab controls. Calling it on a tab control rebuilds the headers, wraps the control in a named
 * Grid with a thin line behind the tabs, and hooks SelectionChanged so headers are rebuilt on each
 * selection change. The static properties are shared settings, read whenever a header or line is
 * built, so changes show on the next rebuild.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvaDor.Shared.Styles
{
    public static class ErpTabTitleStyle
    {
        public static double FontSize { get; set; } = 14;
        public static FontWeight FontWeight { get; set; } = FontWeight.Bold;
        public static IBrush ActiveForeground { get; set; } = Brushes.White;
        public static IBrush InactiveForeground { get; set; } = new SolidColorBrush(Color.Parse("#0F172A"));
        public static IBrush ActiveBackground { get; set; } = new SolidColorBrush(Color.Parse("#0078D4"));
        public static IBrush InactiveBackground { get; set; } = new SolidColorBrush(Color.Parse("#F3F4F6"));
        public static IBrush ActiveBorderBrush { get; set; } = new SolidColorBrush(Color.Parse("#005A9E"));
        public static IBrush InactiveBorderBrush { get; set; } = new SolidColorBrush(Color.Parse("#94A3B8"));
        public static Thickness HeaderPadding { get; set; } = new(14, 7, 14, 7);
        public static CornerRadius HeaderCornerRadius { get; set; } = new(8, 8, 0, 0);
        public static Thickness HeaderMargin { get; set; } = new(1, 0, 1, 0);
        public static double HeaderVerticalOffset { get; set; } = 3;
        public static bool ShowContinuousBottomLine { get; set; } = true;
        /// <summary>
        /// Static initializers run in textual order, so this takes the brush instance
        /// InactiveBorderBrush holds at type initialization; assigning InactiveBorderBrush later
        /// does not change the line colour.
        /// </summary>
        public static IBrush ContinuousBottomLineBrush { get; set; } = InactiveBorderBrush;
        public static double ContinuousBottomLineHeight { get; set; } = 1;
        public static bool CoverLineUnderEachTab { get; set; } = true;
        public static double TabLineCoverHeight { get; set; } = 3;

        /// <summary>
        /// Offset of the line from the top of the wrapper grid; it is not computed from FontSize,
        /// padding or offsets, so it does not follow changes to those.
        /// </summary>
        public static double ContinuousBottomLineTop { get; set; } = 41;
        public static bool ShowActiveUnderline { get; set; } = false;
        public static IBrush ActiveUnderlineBrush { get; set; } = new SolidColorBrush(Color.Parse("#005A9E"));
        public static double ActiveUnderlineHeight { get; set; } = 3;

        /// <summary>
        /// The returned header is built unselected and changes colour only if its tab later goes
        /// through ApplyTo or a hooked SelectionChanged.
        /// </summary>
        public static Control Header(string text)
        {
            return CreateHeader(text, selected: false);
        }

        public static void ApplyTo(Window window)
        {
            if (window == null)
                return;

            // The list is copied first because ApplyTo(TabControl) moves tab controls into new
            // wrapper grids, which changes the visual tree being walked.
            foreach (TabControl tabControl in window.GetVisualDescendants().OfType<TabControl>().ToList())
                ApplyTo(tabControl);
        }

        public static void ApplyTo(TabControl tabControl)
        {
            if (tabControl == null)
                return;

            UpdateTabHeaders(tabControl);
            EnsureContinuousLineBehindTabs(tabControl);

            // Removing before adding keeps one handler per control when ApplyTo is called more
            // than once.
            tabControl.SelectionChanged -= TabControl_SelectionChanged;
            tabControl.SelectionChanged += TabControl_SelectionChanged;
        }

        /// <summary>
        /// Restyles a single tab from its own IsSelected only; it adds no background line and hooks
        /// no events.
        /// </summary>
        public static void ApplyTo(TabItem tab)
        {
            if (tab == null)
                return;

            string text = ExtractHeaderText(tab.Header);
            if (string.IsNullOrWhiteSpace(text))
                return;

            tab.Header = CreateHeader(text, tab.IsSelected);
        }

        private static void TabControl_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (sender is TabControl tabControl)
            {
                UpdateTabHeaders(tabControl);
                EnsureContinuousLineBehindTabs(tabControl);
            }
        }

        private static void UpdateTabHeaders(TabControl tabControl)
        {
            foreach (TabItem tab in GetTabs(tabControl))
            {
                string text = ExtractHeaderText(tab.Header);
                if (string.IsNullOrWhiteSpace(text))
                    continue;

                // A tab counts as selected when either the control's SelectedItem is the same
                // instance or the tab reports IsSelected.
                bool selected = ReferenceEquals(tabControl.SelectedItem, tab) || tab.IsSelected;
                tab.Header = CreateHeader(text, selected);
            }
        }

        private static void EnsureContinuousLineBehindTabs(TabControl tabControl)
        {
            if (!ShowContinuousBottomLine)
                return;

            // A parent Grid with this name (compared ignoring case) means the control was already
            // wrapped, so later calls only refresh the line instead of nesting another wrapper.
            if (tabControl.Parent is Grid existingWrapper &&
                string.Equals(existingWrapper.Name, "PART_ErpTabControlLineWrapper", StringComparison.OrdinalIgnoreCase))
            {
                UpdateWrapperLine(existingWrapper);
                return;
            }


            // Only a Panel parent can be rewrapped by index; under any other parent the tabs keep
            // their styled headers but get no background line.
            if (tabControl.Parent is not Panel parentPanel)
                return;

            int index = parentPanel.Children.IndexOf(tabControl);
            if (index < 0)
                return;

            // The wrapper copies the control's alignment, margin and Grid and DockPanel attached
            // values so it takes over the same layout slot.
            Grid wrapper = new()
            {
                Name = "PART_ErpTabControlLineWrapper",
                HorizontalAlignment = tabControl.HorizontalAlignment,
                VerticalAlignment = tabControl.VerticalAlignment,
                Margin = tabControl.Margin
            };

            Grid.SetRow(wrapper, Grid.GetRow(tabControl));
            Grid.SetColumn(wrapper, Grid.GetColumn(tabControl));
            Grid.SetRowSpan(wrapper, Grid.GetRowSpan(tabControl));
            Grid.SetColumnSpan(wrapper, Grid.GetColumnSpan(tabControl));
            DockPanel.SetDock(wrapper, DockPanel.GetDock(tabControl));

            // The margin now lives on the wrapper, so it is cleared here to avoid applying it
            // twice.
            tabControl.Margin = new Thickness(0);

            // The control must leave its old parent before it can become a child of the wrapper;
            // the wrapper is then inserted at the same index to keep sibling order.
            parentPanel.Children.RemoveAt(index);

            Border line = CreateContinuousLine();

            // Adding the line first puts it beneath the tab control, so the headers and their
            // cover strips draw over it.
            wrapper.Children.Add(line);
            wrapper.Children.Add(tabControl);
            parentPanel.Children.Insert(index, wrapper);
        }

        private static Border CreateContinuousLine()
        {
            return new Border
            {
                Name = "PART_ErpTabContinuousBottomLine",
                Height = ContinuousBottomLineHeight,
                Background = ContinuousBottomLineBrush,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, ContinuousBottomLineTop, 0, 0),
                IsHitTestVisible = false
            };
        }

        private static void UpdateWrapperLine(Grid wrapper)
        {
            Border? line = wrapper.Children
                .OfType<Border>()
                .FirstOrDefault(b => string.Equals(b.Name, "PART_ErpTabContinuousBottomLine", StringComparison.OrdinalIgnoreCase));

            if (line == null)
            {
                // Inserting at index 0 keeps a recreated line behind the tab control.
                wrapper.Children.Insert(0, CreateContinuousLine());
                return;
            }

            // Reapplies the current settings so changes made since wrapping take effect.
            line.Height = ContinuousBottomLineHeight;
            line.Background = ContinuousBottomLineBrush;
            line.Margin = new Thickness(0, ContinuousBottomLineTop, 0, 0);
        }

        private static IEnumerable<TabItem> GetTabs(TabControl tabControl)
        {
            // Only TabItem instances are yielded; items of any other type are skipped and keep
            // their headers.
            foreach (object? item in tabControl.Items)
            {
                if (item is TabItem tab)
                    yield return tab;
            }

            System.Collections.IEnumerable? source = tabControl.ItemsSource;
            if (source != null)
            {
                foreach (object? item in source)
                {
                    if (item is TabItem tab)
                        yield return tab;
                }
            }
        }

        private static Control CreateHeader(string text, bool selected)
        {
            TextBlock label = new()
            {
                Text = text,
                FontSize = FontSize,
                FontWeight = FontWeight,
                Foreground = selected ? ActiveForeground : InactiveForeground,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            Border headerShape = new()
            {
                Background = selected ? ActiveBackground : InactiveBackground,
                BorderBrush = selected ? ActiveBorderBrush : InactiveBorderBrush,
                BorderThickness = new Thickness(1, 1, 1, 0),
                CornerRadius = HeaderCornerRadius,
                Padding = HeaderPadding,
                Child = label
            };

            // The top margin adds HeaderVerticalOffset and the bottom is -1 so the header overlaps
            // the content below by one unit; with the defaults the margin is (1, 3, 1, -1).
            StackPanel stack = new()
            {
                Orientation = Orientation.Vertical,
                Spacing = 0,
                Margin = new Thickness(HeaderMargin.Left, HeaderMargin.Top + HeaderVerticalOffset, HeaderMargin.Right, -1)
            };

            stack.Children.Add(headerShape);

            // This strip uses the tab's own background colour and sits under the header box,
            // covering the background line beneath each tab.
            if (CoverLineUnderEachTab)
            {
                stack.Children.Add(new Border
                {
                    Height = TabLineCoverHeight,
                    Background = selected ? ActiveBackground : InactiveBackground,
                    IsHitTestVisible = false
                });
            }

            if (ShowActiveUnderline)
            {
                stack.Children.Add(new Border
                {
                    Height = ActiveUnderlineHeight,
                    Background = selected ? ActiveUnderlineBrush : Brushes.Transparent
                });
            }

            return stack;
        }

        /// <summary>
        /// Recursively unwraps strings, TextBlocks, ContentControl content, Border children and the
        /// first Panel child with non-blank text, falling back to ToString. A header built by
        /// CreateHeader (StackPanel, Border, TextBlock) yields its original text, so restyling an
        /// already styled tab rebuilds it rather than nesting.
        /// </summary>
        private static string ExtractHeaderText(object? header)
        {
            if (header == null)
                return string.Empty;

            if (header is string s)
                return s;

            if (header is TextBlock textBlock)
                return textBlock.Text ?? string.Empty;

            if (header is ContentControl contentControl)
                return ExtractHeaderText(contentControl.Content);

            if (header is Border border)
                return ExtractHeaderText(border.Child);

            if (header is Panel panel)
            {
                foreach (Control? child in panel.Children.OfType<Control>())
                {
                    string text = ExtractHeaderText(child);
                    if (!string.IsNullOrWhiteSpace(text))
                        return text;
                }
            }

            return header.ToString() ?? string.Empty;
        }
    }
}
