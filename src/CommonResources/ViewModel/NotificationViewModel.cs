/*
 * The content of a custom notification: a title, a message and whether the technician may drag
 * the notification window around. The values are fixed when the notification is created.
 */
namespace CalibrationUtilityTool.CommonResources.ViewModel
{
    public class NotificationViewModel
    {
        public string Title { get; }

        public string Message { get; }

        public bool IsMoveable { get; }

        public NotificationViewModel(string title, string message, bool isMoveable)
        {
            Title = title;
            Message = message;
            IsMoveable = isMoveable;
        }
    }
}
