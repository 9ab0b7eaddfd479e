/*
 * Field holder for one notification's id, title, content and links.
 */
namespace Rennevex.Launcher.Source.Bean.Respond
{
    class NotificationRespondInfo
    {
        public int messageId;
        public string title;
        public string content;
        public string bannerUrl;
        public string linkUrl;
    }
}
