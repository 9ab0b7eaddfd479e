/*
 * Runs a background timer that asks the activity host for the latest notice and shows each newer
 * one once. Start creates the timer. Each tick runs CheckNotification, which posts a JSON request
 * with a language header and reads the reply in an async callback. A notice that passes
 * IsNewNotification goes to DownloadBannerAndShow, which uses the cached banner file or downloads
 * it. ShowNotification then switches to the UI thread, saves the notice id and opens the form.
 * State shared across ticks is the isChecking flag and the persisted Notifications_Id.
 */
using System.Net;
using Newtonsoft.Json;
using Rennevex.Common.Bean;
using Rennevex.Common.Download;
using Rennevex.Common.Http;
using Rennevex.Common.Util;
using Rennevex.Launcher.App;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Constants;
using Rennevex.Launcher.Source.Bean.Request;
using Rennevex.Launcher.Source.Bean.Respond;
using Rennevex.Launcher.Source.Config;
using Rennevex.Launcher.Source.Ui;
using Rennevex.Launcher.Source.Utils;

namespace Rennevex.Launcher.Source.App
{
    /// <summary>
    /// Polls the activity host for the newest notice every NotityTimerInterval ms. A notice whose
    /// messageId is above the saved Notifications_Id, while notices are enabled, gets its banner
    /// downloaded and is shown once in a NotifyForm at the bottom right.
    /// </summary>
    internal class NotificationPlugin
    {
        /// <summary>
        /// Single shared instance, created on the first GetInstance call.
        /// </summary>
        private static NotificationPlugin _instance;
        private System.Threading.Timer timer;
        /// <summary>
        /// Set before the request and cleared in the reply callback's finally block, so a tick that
        /// fires while a request is still pending returns without sending a second one.
        /// </summary>
        private bool isChecking;

        public static NotificationPlugin GetInstance()
        {
            if (_instance == null)
            {
                _instance = new NotificationPlugin();
            }
            return _instance;
        }

        private NotificationPlugin()
        {
        }

        /// <summary>
        /// Checks at once, then on every interval.
        /// </summary>
        public void Start()
        {
            int interval = AppSettings.Instance.NotityTimerInterval;
            // The ??= keeps repeated Start calls from creating a second timer. A due time of 0
            // runs the first check at once, and the callback runs on a thread-pool thread.
            timer ??= new System.Threading.Timer(_ => CheckNotification(), null, 0, interval);
        }

        /// <summary>
        /// 公告图片的本地路径
        /// </summary>
        public string GetImageFilePathByUrl(string url)
        {
            // The file name comes only from the URL, so the same banner URL always maps to the
            // same file. That lets DownloadBannerAndShow skip banners already on disk.
            return Path.Combine(AppDir.GetAppImageDir(), LauncherUtils.GetFileNameFromUrl(url));
        }

        private void CheckNotification()
        {
            // The disabled case returns before isChecking is set, so no flag is left raised.
            if (isChecking || !AppSettings.Instance.NotificationsEnabled)
            {
                return;
            }
            isChecking = true;
            var url = UrlManager.GetInstance().GetActvity_host("/activity/pc/launcher/notification");
            Dictionary<string, string> header = new Dictionary<string, string>();
            // The header value is picked from LanguageHeaders by the saved language index.
            header.Add("lang", LanguageHeaderString.LanguageHeaders[AppSettings.Instance.Language_index]);
            var json = JsonConvert.SerializeObject(new NotificationRequsetInfo());
            new HttpManager().PostAsync(url, json, (object userState, string respStr, int statusCode, WebException ex) =>
            {
                try
                {
                    // On a transport error or a non-200 HTTP status the callback ends here, and
                    // the finally block still clears isChecking.
                    if (ex != null || statusCode != 200)
                    {
                        RennevexLogger.DebugLog("Notification request fail : " + ex?.Message);
                        return;
                    }
                    var respond = JsonConvert.DeserializeObject<ApiResult<NotificationRespondInfo>>(respStr);
                    // The API's own code field is checked separately from the HTTP status. The
                    // null-conditional covers a body that deserializes to null.
                    if (respond?.code == 200 && respond.data != null && IsNewNotification(respond.data))
                    {
                        DownloadBannerAndShow(respond.data);
                    }
                }
                catch (Exception e)
                {
                    RennevexLogger.ErrorLog("Notification respond error : " + e.Message);
                }
                finally
                {
                    isChecking = false;
                }
            }, "application/json", null, null, header, false);
        }

        private bool IsNewNotification(NotificationRespondInfo info)
        {
            // The comparison is strict: with a saved id of 5, notice 5 is skipped and notice 6 is
            // shown. The enabled flag is read again because it can change after the request was
            // sent.
            return AppSettings.Instance.NotificationsEnabled && info.messageId > AppSettings.Instance.Notifications_Id;
        }

        private void DownloadBannerAndShow(NotificationRespondInfo info)
        {
            string imagePath = GetImageFilePathByUrl(info.bannerUrl);
            // A banner already on disk is shown without downloading it again.
            if (File.Exists(imagePath))
            {
                ShowNotification(info);
                return;
            }
            // The notice is shown only from the success callback. On a failed download it is
            // logged and not shown, the id stays unsaved, and a later tick tries again.
            _ = new FileDownloader(info.bannerUrl).DownloadFileAsync(imagePath, null, null, null, null,
                (id, path) => ShowNotification(info),
                (id, e) => RennevexLogger.ErrorLog("Notification banner download fail : " + e.Message),
                default, false);
        }

        private void ShowNotification(NotificationRespondInfo info)
        {
            LauncherApplication.GetInstance().InvokeOnUiThread(() =>
            {
                // Checked again on the UI thread, so two replies for the same notice show it once.
                if (!IsNewNotification(info))
                {
                    return;
                }
                // The id is stored and saved before the form opens, so later ticks, and later runs
                // after a restart, treat this notice as old.
                AppSettings.Instance.Notifications_Id = info.messageId;
                AppSettings.Instance.Save();
                new NotifyForm(info).Show();
            });
        }
    }
}
