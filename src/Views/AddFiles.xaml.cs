/*
 * Code-behind for a window that lists PST file items with checkboxes. It sets the window title
 * when constructed and passes each checkbox's checked or unchecked state on to the window's view
 * model. Any exception is logged rather than allowed to leave the handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using IxsaTra.Models;
using IxsaTra.ToolDetails;
using IxsaTra.ViewModels;

namespace IxsaTra.Views
{
    public partial class AddFiles : Window
    {
        public AddFiles()
        {
            try
            {
                InitializeComponent();
                Title = CToolDetails.ToolTitle;
            }
            catch (Exception ex)
            {

                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// Acts only when the checkbox is bound to a PstFileItem with a non-blank path. The
        /// selection goes through the view model cast from the window's DataContext, so nothing
        /// happens if that context is not an AddFilesViewModel.
        /// </summary>
        private void PstCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is CheckBox checkBox &&
                    checkBox.DataContext is PstFileItem item &&
                    !string.IsNullOrWhiteSpace(item.FilePath))
                {
                    (DataContext as AddFilesViewModel)?.SetPstSelection(item, true);
                }
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// Mirrors the checked handler but passes false, so the view model receives the deselection
        /// of the same item.
        /// </summary>
        private void PstCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is CheckBox checkBox &&
                    checkBox.DataContext is PstFileItem item &&
                    !string.IsNullOrWhiteSpace(item.FilePath))
                {
                    (DataContext as AddFilesViewModel)?.SetPstSelection(item, false);
                }
            }
            catch (Exception ex)
            {
                IxsaTra.loggers.CLogger.GetObject().WriteLog(ex.Message);
            }
        }
    }
}
