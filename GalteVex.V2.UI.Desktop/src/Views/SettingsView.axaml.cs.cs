/*
 * Builds a settings row and a spaced container in code on the SettingsView context, wiring their
 * properties through compiled bindings, dynamic resources and translated strings. Build_3
 * assembles a nested control tree top-down, and Build_4 returns a bare StackPanel. Every element
 * follows the same order: BeginInit, attach to its parent, PushParent, set values and bindings,
 * PopParent, EndInit. So the context's parent stack always matches the element being set up, and
 * children finish initializing before their parents. The private helpers share one pattern: set
 * the context's target property, ask an extension for a value, then clear it.
 */
namespace GalteVex.V2.UI.Desktop.Views;

using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using GalteVex.V2.Localization;
using CompiledAvaloniaXaml;

public partial class SettingsView : global::Avalonia.Controls.UserControl
{
    private partial class XamlClosure_14
    {
        /// <summary>
        /// Returns a Border holding a two-column grid, with title, description and status text on
        /// the left and the update actions on the right.
        /// </summary>
        public static object Build_3(IServiceProvider c)
        {
            // The context carries the service provider, the parent stack and the target property
            // that the helpers read.
            var d = CreateContext(c);
            d.IntermediateRoot = new Border();
            var root = d.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            // IntermediateRoot is used through this Border cast so Border members can be set.
            var border = (Border)root;
            d.PushParent(border);
            border.Padding = new Thickness(12d, 10d, 12d, 10d);
            border.Margin = new Thickness(0d, 4d, 0d, 4d);
            border.CornerRadius = new CornerRadius(8d);
            // Background tracks the SukiControlBackground resource, so it follows resource changes
            // after the row is built.
            BindToResource(d, border, Border.BackgroundProperty, "SukiControlBackground");

            var grid = new Grid();
            ((ISupportInitialize)grid).BeginInit();
            border.Child = grid;
            d.PushParent(grid);
            // Star column takes the leftover width for the text, and the Auto column sizes to the
            // buttons.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1d, GridUnitType.Star),
                new ColumnDefinition(GridLength.Auto),
            };
            grid.RowDefinitions = new RowDefinitions
            {
                new RowDefinition(GridLength.Auto),
            };

            var textPanel = new StackPanel();
            ((ISupportInitialize)textPanel).BeginInit();
            grid.Children.Add(textPanel);
            d.PushParent(textPanel);
            Grid.SetColumn(textPanel, 0);
            textPanel.Spacing = 2d;
            textPanel.VerticalAlignment = VerticalAlignment.Center;

            var title = new TextBlock();
            ((ISupportInitialize)title).BeginInit();
            textPanel.Children.Add(title);
            d.PushParent(title);
            // Each text line binds to its own path, so the row changes whenever the source raises
            // PropertyChanged for it.
            BindTo(d, title, TextBlock.TextProperty, PathTo(XamlIlHelpers.ctc()));
            title.FontWeight = FontWeight.SemiBold;
            d.PopParent();
            ((ISupportInitialize)title).EndInit();

            var description = new TextBlock();
            ((ISupportInitialize)description).BeginInit();
            textPanel.Children.Add(description);
            d.PushParent(description);
            BindTo(d, description, TextBlock.TextProperty, PathTo(XamlIlHelpers.cte()));
            description.Opacity = 0.7d;
            description.FontSize = 12d;
            d.PopParent();
            ((ISupportInitialize)description).EndInit();

            var status = new TextBlock();
            ((ISupportInitialize)status).BeginInit();
            textPanel.Children.Add(status);
            d.PushParent(status);
            BindTo(d, status, TextBlock.TextProperty, PathTo(XamlIlHelpers.ctg()));
            // Uses the same visibility path as the apply button, so the status line and apply
            // button show and hide together.
            BindTo(d, status, Visual.IsVisibleProperty, PathTo(XamlIlHelpers.ctj()));
            status.FontSize = 12d;
            BindToResource(d, status, TextBlock.ForegroundProperty, "SukiPrimaryColor");
            d.PopParent();
            ((ISupportInitialize)status).EndInit();

            d.PopParent();
            ((ISupportInitialize)textPanel).EndInit();

            var actionPanel = new StackPanel();
            ((ISupportInitialize)actionPanel).BeginInit();
            grid.Children.Add(actionPanel);
            d.PushParent(actionPanel);
            Grid.SetColumn(actionPanel, 1);
            actionPanel.Orientation = Orientation.Horizontal;
            actionPanel.Spacing = 8d;
            actionPanel.VerticalAlignment = VerticalAlignment.Center;

            // The nested grid keeps the switch at its own width and lets the label wrap in the
            // second column, with 12 units between them.
            var autoGrid = new Grid();
            ((ISupportInitialize)autoGrid).BeginInit();
            actionPanel.Children.Add(autoGrid);
            d.PushParent(autoGrid);
            autoGrid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(1d, GridUnitType.Star),
            };
            autoGrid.ColumnSpacing = 12d;

            var autoSwitch = new ToggleSwitch();
            ((ISupportInitialize)autoSwitch).BeginInit();
            autoGrid.Children.Add(autoSwitch);
            d.PushParent(autoSwitch);
            Grid.SetColumn(autoSwitch, 0);
            autoSwitch.VerticalAlignment = VerticalAlignment.Center;
            // IsChecked is a two-way-capable property bound to the ctm path.
            BindTo(d, autoSwitch, ToggleButton.IsCheckedProperty, PathTo(XamlIlHelpers.ctm()));
            // The same key feeds the automation name here and the label text below, so assistive
            // tools announce the switch by the visible label's words.
            object autoName = Translate(d, "Settings.EngineUpdates.Auto", AutomationProperties.NameProperty);
            XamlDynamicSetters.cxn(autoSwitch, autoName);
            d.PopParent();
            ((ISupportInitialize)autoSwitch).EndInit();

            var autoLabel = new TextBlock();
            ((ISupportInitialize)autoLabel).BeginInit();
            autoGrid.Children.Add(autoLabel);
            d.PushParent(autoLabel);
            Grid.SetColumn(autoLabel, 1);
            autoLabel.VerticalAlignment = VerticalAlignment.Center;
            autoLabel.TextWrapping = TextWrapping.Wrap;
            object autoText = Translate(d, "Settings.EngineUpdates.Auto", TextBlock.TextProperty);
            XamlDynamicSetters.cxi(autoLabel, autoText);
            d.PopParent();
            ((ISupportInitialize)autoLabel).EndInit();

            d.PopParent();
            ((ISupportInitialize)autoGrid).EndInit();

            var applyButton = new Button();
            ((ISupportInitialize)applyButton).BeginInit();
            actionPanel.Children.Add(applyButton);
            d.PushParent(applyButton);
            object applyContent = Translate(d, "Settings.EngineUpdates.Apply", ContentControl.ContentProperty);
            XamlDynamicSetters.cxj(applyButton, applyContent);
            // The Flat class lets styles target this button apart from the check button.
            applyButton.Classes.Add("Flat");
            BindTo(d, applyButton, Button.CommandProperty, PathTo(XamlIlHelpers.cto()));
            // NotPathTo inverts the ctr value, so the button is disabled while that value is true.
            // The check button below uses the same path, so both lock together.
            BindTo(d, applyButton, InputElement.IsEnabledProperty, NotPathTo(XamlIlHelpers.ctr()));
            BindTo(d, applyButton, Visual.IsVisibleProperty, PathTo(XamlIlHelpers.ctj()));
            d.PopParent();
            ((ISupportInitialize)applyButton).EndInit();

            var checkButton = new Button();
            ((ISupportInitialize)checkButton).BeginInit();
            actionPanel.Children.Add(checkButton);
            d.PushParent(checkButton);
            object checkContent = Translate(d, "Settings.EngineUpdates.Check", ContentControl.ContentProperty);
            XamlDynamicSetters.cxj(checkButton, checkContent);
            BindTo(d, checkButton, Button.CommandProperty, PathTo(XamlIlHelpers.ctu()));
            BindTo(d, checkButton, InputElement.IsEnabledProperty, NotPathTo(XamlIlHelpers.ctr()));
            d.PopParent();
            ((ISupportInitialize)checkButton).EndInit();

            // The last three pops unwind the action panel, grid and border in reverse push order,
            // leaving the parent stack as it was on entry.
            d.PopParent();
            ((ISupportInitialize)actionPanel).EndInit();
            d.PopParent();
            ((ISupportInitialize)grid).EndInit();
            d.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }

        /// <summary>
        /// Returns an empty StackPanel with 18 units of spacing. Template priority ranks above
        /// style setters but below a local value, so styles cannot change this spacing while a
        /// locally set value can.
        /// </summary>
        public static object Build_4(IServiceProvider c)
        {
            var d = CreateContext(c);
            d.IntermediateRoot = new StackPanel();
            var panel = d.IntermediateRoot;
            ((ISupportInitialize)panel).BeginInit();
            ((AvaloniaObject)panel).SetValue(StackPanel.SpacingProperty, 18d, BindingPriority.Template);
            ((ISupportInitialize)panel).EndInit();
            return panel;
        }

        /// <summary>
        /// Builds a one-step compiled path read through the INotifyPropertyChanged accessor, so
        /// bound targets refresh when the source raises PropertyChanged.
        /// </summary>
        private static CompiledBindingExtension PathTo(IPropertyInfo property)
        {
            return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
        }

        /// <summary>
        /// Same path with Not applied first, so a source value of true yields false and false
        /// yields true.
        /// </summary>
        private static CompiledBindingExtension NotPathTo(IPropertyInfo property)
        {
            return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Not()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
        }

        private static void BindTo(XamlIlContext.Context<SettingsView> context, AvaloniaObject target, AvaloniaProperty property, CompiledBindingExtension extension)
        {
            // The target property is set only for the ProvideValue call and cleared afterwards, so
            // a later helper never sees a stale target.
            context.ProvideTargetProperty = property;
            BindingBase binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            target.Bind(property, binding);
        }

        private static void BindToResource(XamlIlContext.Context<SettingsView> context, AvaloniaObject target, AvaloniaProperty property, string resourceKey)
        {
            // A dynamic resource resolves the key at runtime and re-applies when the resource
            // changes, unlike a one-time lookup.
            var extension = new DynamicResourceExtension((object)resourceKey);
            context.ProvideTargetProperty = property;
            BindingBase binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            target.Bind(property, binding);
        }

        /// <summary>
        /// Returns the translated value instead of binding it. Callers pass the result to a
        /// XamlDynamicSetters method to apply it to the element.
        /// </summary>
        private static object Translate(XamlIlContext.Context<SettingsView> context, string key, AvaloniaProperty property)
        {
            var extension = new TrExtension(key);
            context.ProvideTargetProperty = property;
            object value = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            return value;
        }
    }

}
