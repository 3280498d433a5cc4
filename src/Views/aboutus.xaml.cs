/*
 * About box that fills its texts from CToolDetails and opens its links through the system shell.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using IxsaTra.ToolDetails;

namespace IxsaTra.Views
{
    public partial class aboutus : Window
    {
        
        public aboutus()
        {
            InitializeComponent();
            this.Title = CToolDetails.ToolTitle;
            ToolName.Text = CToolDetails.ToolName+" v"+ CToolDetails.ToolVersion;
            var uri = new Uri(CToolDetails.HomeLink);
            homeHyperlink.NavigateUri = uri;
            tbHome.Text = "www."+uri.Host.Replace("www.", "");
            saleslink.Text = CToolDetails.SalesLink;
            supportlink.Text = CToolDetails.SupportLink;
            copyright.Text = CToolDetails.Copyright;
        }
       
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the URI open in its default handler instead of being started as
            // an executable; marking the event handled ends the navigation there.
            Process.Start(new ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });
            e.Handled = true;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
