namespace EvneNor
{
    /// <summary>
    /// One push notification entry; SendPPunchSMS posts a list of these to the notification service
    /// as a JSON array.
    /// </summary>
    public class NotificationList
    {
        public long SourceId { get; set; }
        public int SourceTypeId { get; set; }
        public string NotificationText { get; set; }
        public int OrgGroupId { get; set; }
        public int UserId { get; set; }
        public string TokenKey { get; set; }
    }
}
