/*
 * Carries one message row for a preview list as plain settable values, with dates, sizes and
 * addresses already formatted as text. Nothing here raises change notifications, so a view sees
 * edits only when the item is rebound.
 */
namespace IxsaTra.Models
{
    public sealed class PstPreviewItem
    {
        public string EntryId { get; set; } = string.Empty;

        public string ItemType { get; set; } = string.Empty;

        public string Subject { get; set; } = string.Empty;

        public string From { get; set; } = string.Empty;

        public string To { get; set; } = string.Empty;

        public string Date { get; set; } = string.Empty;

        public string Size { get; set; } = string.Empty;

        public bool HasAttachments { get; set; }

        public string Cc { get; set; } = string.Empty;

        public string Bcc { get; set; } = string.Empty;

        public string AttachmentIcon { get; set; } = string.Empty;
    }
}
