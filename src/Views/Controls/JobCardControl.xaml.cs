/*
 * Colours one job card by the status of the PredictionJob in its DataContext. It follows that job
 * object's PropertyChanged while the object is the context, detaching from the old one on each
 * context change, and redraws on load, on a new context and on Status changes.
 */
using PseudorandomForRhino.PseudorandomAPI;
using PseudorandomForRhino.SingletonServices;
using Rhino;
using Rhino.UI;
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PseudorandomForRhino.Views.Controls
{
    public partial class JobCardControl : UserControl
    {
        public JobCardControl()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;
            this.DataContextChanged += OnDataContextChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateGUI();
        }

        /// <summary>
        /// Unhooking the old job first stops a replaced job's Status changes from redrawing this
        /// card.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is INotifyPropertyChanged oldJob)
            {
                oldJob.PropertyChanged -= OnJobPropertyChanged;
            }

            if (e.NewValue is INotifyPropertyChanged newJob)
            {
                newJob.PropertyChanged += OnJobPropertyChanged;
            }

            UpdateGUI();
        }

        private void OnJobPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes to any other property do not redraw the card.
            if (e.PropertyName == nameof(PredictionJob.Status))
            {
                UpdateGUI();
            }
        }

        private void UpdateGUI()
        {
            // Any other context, including null, leaves the card as it was.
            if (DataContext is PredictionJob job)
            {
                // Succeeded and the cancel or failure states enable the hyperlink; starting and
                // every other status leave its enabled state untouched, so it keeps whatever it
                // had before.
                if (job.Status == PseudorandomAPI.Status.succeeded)
                {
                    // White
                    JobCardBorder.Background = Brushes.White;
                    JobCardHyperlink.IsEnabled = true;
                }
                else if (job.Status == PseudorandomAPI.Status.canceling || job.Status == PseudorandomAPI.Status.canceled || job.Status == PseudorandomAPI.Status.failed)
                {
                    // Orange
                    JobCardBorder.Background = Brushes.OrangeRed;
                    JobCardHyperlink.IsEnabled = true;
                }
                else if (job.Status == PseudorandomAPI.Status.starting)
                {
                    // Gold
                    JobCardBorder.Background = Brushes.LightGoldenrodYellow;
                }
                else
                {
                    // Gray
                    JobCardBorder.Background = Brushes.LightGray;
                }
            }
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Hyperlink Clicked");
        }
    }
}
