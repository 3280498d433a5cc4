namespace IxsaTra.ToolDetails
{
    public class CToolDetails
    {
        public CToolDetails()
        {
        }

        public static string ToolTitle { get; } = "Solrevo for Outlook PST Repair";

        /// <summary>
        /// Unlike the read-only ToolTitle, these are writable static fields, so a change made
        /// anywhere is seen by every reader for the rest of the process.
        /// </summary>
        public static int ToolId = 63;
        public static string ToolName = "Solrevo for Outlook PST Repair";

        public static int ModuleId = 67;
        public static string ModuleName = "Solrevo for Outlook PST Repair";

        public static string ToolVersion = "1.0.0";

        public static string Copyright = "Copyright © 2026 Solrevo Private Limited.";

        public static string HomeLink = "https://vendor.example/products/outlook-pst-repair";
        public static string SalesLink = "sales@vendor.example";
        public static string SupportLink = "support@vendor.example";
        public static string BuyNowLink = "https://vendor.example/products/outlook-pst-repair/buy-online";
        public static string HomeMainLink = "https://vendor.example/products/outlook-pst-repair";
        public static string ContactLink = "https://vendor.example/contactUs";
    }
}
