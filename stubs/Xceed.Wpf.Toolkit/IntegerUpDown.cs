// Stand-in for IntegerUpDown of Xceed's WPF toolkit, which no registry here serves: a small
// whole-number box with up and down buttons, mapped to the toolkit's XML namespace.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class IntegerUpDown : UserControl
    {
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(int), typeof(IntegerUpDown), new PropertyMetadata(int.MinValue));

        /// <summary>
        /// Only Minimum is enforced when Value is coerced, and steps are always by one. The
        /// toolkit's IntegerUpDown also has Maximum and Increment properties, which this stub
        /// lacks, so values here are never capped from above.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(int?), typeof(IntegerUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((IntegerUpDown)d).ShowValue(),
                (d, v) => v is int i ? Math.Max(((IntegerUpDown)d).Minimum, i) : v));

        private readonly TextBox box = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };

        public IntegerUpDown()
        {
            var up = new RepeatButton { Content = "▲", FontSize = 7 };
            var down = new RepeatButton { Content = "▼", FontSize = 7 };
            up.Click += (s, e) => Step(1);
            down.Click += (s, e) => Step(-1);
            box.LostFocus += (s, e) => ReadText();
            box.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Up) Step(1);
                else if (e.Key == Key.Down) Step(-1);
                else if (e.Key == Key.Enter) ReadText();
            };
            var buttons = new UniformGrid { Columns = 1 };
            buttons.Children.Add(up);
            buttons.Children.Add(down);
            var panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Right);
            panel.Children.Add(buttons);
            panel.Children.Add(box);
            Content = panel;
        }

        public int Minimum { get => (int)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }

        public int? Value { get => (int?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        private void Step(int by) => Value = (Value ?? 0) + by;

        private void ReadText()
        {
            if (int.TryParse(box.Text, out int typed)) Value = typed;
            ShowValue();
        }

        private void ShowValue() => box.Text = Value?.ToString() ?? "";
    }
}
