/*
 * Lists the jobs held by PredictionJobServices in ObservableJobs, with the control as its own
 * DataContext. Service events are subscribed on Loaded and dropped on Unloaded, and each handler
 * marshals onto the UI thread with Dispatcher.Invoke because jobs are added and updated from
 * background tasks. Whether the empty message grid or the job scroller shows follows the
 * collection's count. The session buttons create the render session, open it in the browser, or
 * clear it.
 */
using PseudorandomForRhino.SingletonServices;
using PseudorandomForRhino.PseudorandomAPI;
using Rhino;
using Rhino.UI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PseudorandomForRhino.Views.Controls
{
    public partial class JobListControl : UserControl
    {
        public ObservableCollection<PredictionJob> ObservableJobs { get; private set; }

        public JobListControl()
        {
            InitializeComponent();

            ObservableJobs = new ObservableCollection<PredictionJob>();

            ObservableJobs.CollectionChanged += OnObservableJobsChanged;

            // Binding to the control itself lets bindings in this control resolve against its own
            // properties such as ObservableJobs.
            DataContext = this;
        }

        /// <summary>
        /// Runs each time the control is shown, since the Unloaded handler removes what this adds:
        /// the list is emptied, with the message grid visible, and refilled from the service.
        /// </summary>
        private void StatusPanelControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Emptying first keeps jobs from an earlier showing from being listed twice when the
            // snapshot is added below.
            OnJobsCleared();

            PredictionJobServices.Instance.JobAdded += OnJobAdded;
            PredictionJobServices.Instance.JobUpdated += OnJobUpdated;
            PredictionJobServices.Instance.JobsCleared += OnJobsCleared;

            // GetAllJobs copies the values under the service's lock, so this loop does not iterate
            // the live dictionary.
            foreach (var job in PredictionJobServices.Instance.GetAllJobs())
            {
                ObservableJobs.Add(job);
            }
        }

        private void OnObservableJobsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Runs on every add, replace and clear, so visibility tracks the count: one job or
            // more shows the scroller, zero shows the message.
            if (ObservableJobs.Count > 0)
            {
                JobsMessageGrid.Visibility = Visibility.Collapsed;
                JobsScroller.Visibility = Visibility.Visible;
            }
            else
            {
                JobsMessageGrid.Visibility = Visibility.Visible;
                JobsScroller.Visibility = Visibility.Collapsed;
            }
        }

        private void OnJobAdded(PredictionJob job)
        {
            // Invoke blocks the raising thread until the UI thread has applied the change.
            Dispatcher.Invoke(() =>
            {
                // A second JobAdded for an ID already listed is logged rather than added twice.
                if (!ObservableJobs.Any(j => j.JobId == job.JobId))
                {
                    ObservableJobs.Add(job);
                }
                else
                {
                    RhinoApp.WriteLine($"Pseudorandom - Job with ID {job.JobId} already exists.");
                }
            });
        }

        private void OnJobUpdated(PredictionJob job)
        {
            Dispatcher.Invoke(() =>
            {
                // Updates for jobs not in the list, for example after a clear, are dropped.
                // Replacing the item at its index keeps its position and raises a single Replace
                // change.
                var existingJob = ObservableJobs.FirstOrDefault(j => j.JobId == job.JobId);
                if (existingJob != null)
                {
                    var index = ObservableJobs.IndexOf(existingJob);
                    ObservableJobs[index] = job; // Replace the existing job with the updated one
                }
            });
        }

        private void OnJobsCleared()
        {
            Dispatcher.Invoke(() =>
            {
                ObservableJobs.Clear();
                JobsMessageGrid.Visibility = Visibility.Visible;
                JobsScroller.Visibility = Visibility.Collapsed;
            });
        }

        private void StatusPanelControl_Unloaded(object sender, RoutedEventArgs e)
        {
            PredictionJobServices.Instance.JobAdded -= OnJobAdded;
            PredictionJobServices.Instance.JobUpdated -= OnJobUpdated;
            PredictionJobServices.Instance.JobsCleared -= OnJobsCleared;
        }

        private async void CreateRenderSessionButton_Click(object sender, RoutedEventArgs e)
        {
            // The returned session id is discarded; this control shows no session state itself.
            await RenderSessionServices.Instance.InitializeRenderSession();
        }

        private void OpenRenderSessionButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The catch also covers GetURL, so any failure to build or open the URL is shown
                // as a message box with the full exception text.
                string url = RenderSessionServices.Instance.GetURL();

                // Open the URL in the default web browser
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        private void ClearRenderSessionButton_Click(object sender, RoutedEventArgs e)
        {
            // Display confirmation message box
            MessageBoxResult result = MessageBox.Show(
                "Are you sure you want to clear the render session?",
                "Confirmation",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // If user confirms, proceed with clearing the render session
            if (result == MessageBoxResult.Yes)
            {
                // Runs only on a Yes answer; answering No or closing the box leaves the session in
                // place.
                RenderSessionServices.Instance.ClearRenderSession();
            }
        }
    }
}
