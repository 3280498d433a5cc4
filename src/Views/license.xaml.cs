/*
 * Activation window for the tool's license. The user either enters a key (online) or picks a
 * license file (offline), and Activate hands it to a LicenseController built from the tool's id
 * and name. Radio-button handlers switch which inputs can be edited, a browse button fills in the
 * file path, and another button generates a license request text that the user sends to support.
 * Success and failure are reported in message boxes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using LicenseApi;
using IxsaTra.ToolDetails;

namespace IxsaTra.Views
{
    public partial class license : Window
    {
        /// <summary>
        /// Set to true after a successful activation; it starts as false for each new window.
        /// </summary>
        private bool m_isLicActivated = false;
        public license()
        {
            InitializeComponent();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool isActivated = false;
                string message = string.Empty;

                // A new controller is made for each click. The path taken depends only on whether
                // the online radio button is checked, so offline is used whenever it is not.
                LicenseController lc = new LicenseController(
                    CToolDetails.ToolId,
                    CToolDetails.ToolName);

                if (radiobuttonOnline.IsChecked == true)
                {
                    string licenseKey = tbLicenseKey.Text.Trim();

                    // The key is trimmed first, so a key made only of spaces is rejected before
                    // any activation call.
                    if (string.IsNullOrWhiteSpace(licenseKey))
                    {
                        MessageBox.Show(
                            "Please enter valid license key.",
                            CToolDetails.ToolTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    // The controller returns success as a bool and may fill message with a reason,
                    // which is shown if activation fails.
                    isActivated = lc.ActivateLicenseByKey(
                        licenseKey,
                        CToolDetails.ModuleId,
                        ref message);
                }
                else
                {
                    string filePath = LicenseFilePathTextBox.Text.Trim();

                    // The file must exist on disk before it is handed to the controller.
                    if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
                    {
                        MessageBox.Show(
                            "Please select a valid license file.",
                            CToolDetails.ToolTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    isActivated = lc.ActivateLicense(filePath, ref message);
                }

                if (!isActivated)
                {
                    // An empty failure message falls back to a generic text, so the user always
                    // sees a reason.
                    MessageBox.Show(
                        string.IsNullOrWhiteSpace(message)
                            ? "License activation failed."
                            : message,
                        CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                MessageBox.Show(
                    "License activated successfully.",
                    CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                m_isLicActivated = true;
            }
            catch (Exception ex)
            {                
                // Exceptions from the controller or the UI are shown in a message box and the
                // window stays open.
                MessageBox.Show(
                    ex.Message,
                    CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BrowseLicenseFile_Click(object sender, RoutedEventArgs e)
        {
            // The .lic filter is listed first, so it is the default choice; All Files lets any
            // file be picked.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "License Files (*.lic)|*.lic|All Files (*.*)|*.*",
                Title = "Select License File"
            };

            if (dialog.ShowDialog() == true)
            {
                LicenseFilePathTextBox.Text = dialog.FileName;
            }
        }
        private void GenerateFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                LicenseController lc = new LicenseController(
                   CToolDetails.ToolId,
                    CToolDetails.ToolName);
                // Builds a request for a single module at yearly pricing; the generated request
                // text is shown to the user in a message box.
                SubscriptionRequestModel srm = new SubscriptionRequestModel();
                srm.ModuleIndex = CToolDetails.ModuleId;
                srm.ModelName=CToolDetails.ModuleName;
                srm.pricingType = PricingType.PerYear;
                List<SubscriptionRequestModel> rcm = new List<SubscriptionRequestModel>();
                rcm.Add(srm);
                string request = lc.GenerateCustomLicenceRequest(rcm);
                MessageBox.Show(
                  "Please share this file with our support team to receive License File: support@vendor.example "
                 + request,
                    CToolDetails.ToolTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
               
            }
            catch (Exception)
            {
            }
       }

        /// <summary>
        /// The key box becomes read-only and the browse button is enabled. The path box stays
        /// read-only, so it changes only through the browse dialog.
        /// </summary>
        private void radiobuttonOffline_Checked(object sender, RoutedEventArgs e)
        {
            if (radiobuttonOffline.IsChecked == true)
            {
                // disable online
                if (tbLicenseKey != null)
                {
                    tbLicenseKey.IsReadOnly = true;
                }

                // enable offline
                if (LicenseFilePathTextBox != null)
                {
                    LicenseFilePathTextBox.IsReadOnly =true;
                }
                if (btnBrowseLicenseFile != null) btnBrowseLicenseFile.IsEnabled = true;
            }
        }
        /// <summary>
        /// Reverse of the offline handler: the key box becomes editable and browsing is disabled,
        /// while the path box stays read-only.
        /// </summary>
        private void radiobuttonOnline_Checked(object sender, RoutedEventArgs e)
        {
            if (radiobuttonOnline.IsChecked == true)
            {
                // enable online
                if (tbLicenseKey != null)
                {
                    tbLicenseKey.IsReadOnly = false;
                }
                if (LicenseFilePathTextBox != null)
                {
                    LicenseFilePathTextBox.IsReadOnly =true;
                }
                // disable offline
                if (btnBrowseLicenseFile != null) btnBrowseLicenseFile.IsEnabled = false;
            }
        }
    }
}
