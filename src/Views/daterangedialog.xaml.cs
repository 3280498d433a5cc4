/*
 * Modal dialog that hands back a start date and an end date through its properties when the user
 * confirms.
 */
using System;
using System.Windows;
using IxsaTra.ToolDetails;

namespace IxsaTra.Views
{
    public partial class DateRangeDialog : Window
    {
        public DateTime StartDate { get; private set; }
        public DateTime EndDate { get; private set; }

        public DateRangeDialog()
        {
            InitializeComponent();
            this.Title = CToolDetails.ToolTitle;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Both pickers must have a value, otherwise the dialog stays open. The two dates are
            // stored exactly as picked, with no comparison between them.
            if (!StartDatePicker.SelectedDate.HasValue || !EndDatePicker.SelectedDate.HasValue)
            {
                MessageBox.Show(
                    "Please select start date and end date.",
                    CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            StartDate = StartDatePicker.SelectedDate.Value;
            EndDate = EndDatePicker.SelectedDate.Value;
            // Setting DialogResult closes the window and makes ShowDialog return true; StartDate
            // and EndDate are only set on this path.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
