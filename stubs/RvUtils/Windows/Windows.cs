// Stand-in for the maker's shared library RvUtils (see RvbUtils.cs): its small windows, written
// in code.
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RvUtils.Windows
{
    /// <summary>Shows a run's progress on its own thread; Cancel asks the run to stop.</summary>
    public class ProgressWindow : Window
    {
        private readonly TextBlock heading = new TextBlock { FontWeight = FontWeights.Bold };
        private readonly TextBlock status = new TextBlock { Margin = new Thickness(0, 4, 0, 8) };
        private readonly ProgressBar bar = new ProgressBar { Height = 18 };
        private readonly Button button = new Button { Content = "Cancel", Width = 80, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        private bool finished;

        public ProgressWindow(string caption, string statusText)
        {
            Title = caption;
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            status.Text = statusText;
            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(heading);
            panel.Children.Add(status);
            panel.Children.Add(bar);
            panel.Children.Add(button);
            Content = panel;
            button.Click += (s, e) =>
            {
                if (finished)
                {
                    Close();
                    return;
                }
                ProcessAborted = true;
                button.IsEnabled = false;
            };
        }

        public bool ProcessAborted { get; private set; }

        public void UpdateStatus(string caption, int doneCount, string statusText, int taskCount) => Dispatcher.Invoke(() =>
        {
            heading.Text = caption;
            status.Text = statusText;
            bar.Maximum = taskCount;
            bar.Value = doneCount;
        });

        /// <summary>After a cancel, the button closes the window.</summary>
        public void UpdateButtons() => Dispatcher.Invoke(() => Finish("Aborted."));

        public void JobCompleted() => Dispatcher.Invoke(() =>
        {
            bar.Value = bar.Maximum;
            Finish("Completed.");
        });

        private void Finish(string statusText)
        {
            finished = true;
            status.Text = statusText;
            button.Content = "Close";
            button.IsEnabled = true;
        }

        /// <summary>Closes the window while it is open; does nothing once the window has closed and its dispatcher shut down.</summary>
        public void CloseFromOutside()
        {
            if (!Dispatcher.HasShutdownStarted) Dispatcher.Invoke(Close);
        }
    }

    /// <summary>Lists the run's result items, sorted, under the caption.</summary>
    public class FormResult : Window
    {
        public FormResult(RvbUtils rUtils, List<SortDescription> sortDescriptions, string caption)
        {
            Title = rUtils.productFamily;
            Width = 640;
            Height = 480;
            ICollectionView items = CollectionViewSource.GetDefaultView(rUtils.result);
            sortDescriptions.ForEach(items.SortDescriptions.Add);
            var panel = new DockPanel { Margin = new Thickness(10) };
            var text = new TextBlock { Text = caption, Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(text, Dock.Top);
            panel.Children.Add(text);
            panel.Children.Add(new DataGrid { ItemsSource = items, IsReadOnly = true });
            Content = panel;
        }
    }

    public class FormAbout : Window
    {
        public FormAbout(RvbUtils rUtils)
        {
            Title = $"About {rUtils.productFamily}";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            Content = new TextBlock
            {
                Margin = new Thickness(16),
                Text = $"{rUtils.productFamily} {rUtils.version}\nFor Revit {rUtils.intendedVersion}\n{rUtils.rvAppsUrl}"
            };
        }
    }
}
