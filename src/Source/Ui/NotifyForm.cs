/*
 * A borderless, topmost 460x230 popup at the bottom-right of the primary screen's working area
 * showing one notification: its banner as background, a darkened footer with the app icon, and the
 * title and content as labels. The constructor loads the images, places the labels according to
 * title length and wires the close button and click handlers. Clicking the title or content opens
 * the notification's link when it is an absolute http or https URL; otherwise, when opening fails,
 * or on a click on the form itself, the main launcher window is restored and activated.
 */
using Rennevex.Common.Util;
using Rennevex.Launcher.App;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Constants;
using Rennevex.Launcher.Source.App;
using Rennevex.Launcher.Source.Bean.Respond;
using Rennevex.Launcher.Source.Utils;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Rennevex.Launcher.Source.Ui
{
    /// <summary>
    /// 右下角弹出通知的窗口
    /// </summary>
    class NotifyForm : Form
    {
        /// <summary>
        /// Layout in pixels shared by the constructor and OnPaint: the footer is the bottom 90
        /// pixels, and the icon and text columns are offset from the left edge inside it.
        /// </summary>
        private static int FootHeight = 90;
        private static int Marge_Left = 30;
        private static int Marge_Left_offset = 12;
        private static int Marge_Top = 8;
        private static int Icon_Size = 64;

        private static int Title_Height = 42;
        private static int Title_Width = 260;

        private static int Message_Height = 48;
        private static int Message_Width = 320;

        private Image backgroundImage;
        private Image iconImage;
        /// <summary>
        /// Kept so labelClick can read the link URL after construction.
        /// </summary>
        private NotificationRespondInfo m_notificationRespondInfo;

        public NotifyForm(NotificationRespondInfo notificationRespondInfo)
        {
            // 自绘并支持透明背景色
            this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ShowInTaskbar = false;

            // 最终大小
            Width = 460;
            Height = 230;
            m_notificationRespondInfo = notificationRespondInfo;

            //加载背景
            backgroundImage = Image.FromFile(NotificationPlugin.GetInstance().GetImageFilePathByUrl(notificationRespondInfo.bannerUrl));
            iconImage = Image.FromFile(LauncherUtils.GetAppIconFilePath());

            //5.通知标题
            Label titleLabel = new Label
            {
                Text = notificationRespondInfo.title,
                Font = new Font(LauncherApplication.GetInstance().GetFontStyle(), 10.7f, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = false,
                TextAlign = ContentAlignment.TopLeft,
                BackColor = Color.Transparent,
            };

            RennevexLogger.InfoLog($"Text length : {titleLabel.Text.Length}");
            // Titles over 35 characters get a fixed 260x42 box so they wrap onto two lines;
            // shorter ones size themselves to their text.
            if (titleLabel.Text.Length > 35)
            {
                titleLabel.Size = new Size(Title_Width, Title_Height);
            }
            else
            {
                titleLabel.AutoSize = true;
            }

            Controls.Add(titleLabel);

            //6.通知内容
            Label messageLabel = new Label
            {
                Text = notificationRespondInfo.content,
                Font = new Font(LauncherApplication.GetInstance().GetFontStyle(), 9.1f),
                ForeColor = ColorTranslator.FromHtml("#BFB9B9"),
                Size = new Size(Message_Width, Message_Height),
                TextAlign = ContentAlignment.TopLeft,
                BackColor = Color.Transparent
            };

            RennevexLogger.DebugLog($"title size : {titleLabel.Size.Height}");
            // The height check separates the fixed-size case from the auto-sized one. With the
            // form 230 high the footer starts at 140, so a long title sits at y = 148 and the
            // content directly below at 190.
            if (titleLabel.Size.Height == Title_Height)
            {
                //设置标签位置（距离底边 Height - footHeight + margeTop + tltleHeight）
                var titleTop = Height - FootHeight + Marge_Top;
                // Both labels start at x = 30 + 64 + 12 = 106, just right of the icon drawn in
                // OnPaint.
                titleLabel.Location = new Point(Marge_Left + Icon_Size + Marge_Left_offset, Height - FootHeight + Marge_Top);
                messageLabel.Location = new Point(Marge_Left + Icon_Size + Marge_Left_offset, titleTop + titleLabel.Size.Height);
            }
            else
            {
                //设置标签位置（距离底边 Height - footHeight + margeTop + tltleHeight）
                var titleTop = Height - FootHeight + Marge_Top + titleLabel.Size.Height / 4;
                // A short title is pushed down by a quarter of its height and the content gets an
                // extra 8-pixel gap; a 20-pixel title sits at 153 with the content at 181.
                titleLabel.Location = new Point(Marge_Left + Icon_Size + Marge_Left_offset, titleTop);
                messageLabel.Location = new Point(Marge_Left + Icon_Size + Marge_Left_offset, titleTop + titleLabel.Size.Height + Marge_Top);
            }

            Controls.Add(messageLabel);

            //7.关闭按钮
            PictureBox closeButton = new PictureBox
            {
                BackColor = Color.Transparent,
                Size = new Size(18, 18),
                Location = new Point(Width - 40, Height - FootHeight + 8),
                TabStop = false,
                Image = Image.FromFile(Path.Combine(Application.StartupPath, "Resources", "btn_close_normal.png")),
                SizeMode = PictureBoxSizeMode.StretchImage,
            };
            // Update the image in the MouseEnter event
            closeButton.MouseEnter += (s, e) =>
            {
                BackColor = Color.Transparent;
                var oldImage = closeButton.Image;
                // Each swap disposes the previous image after assigning the new one, so the close
                // button holds one image at a time.
                closeButton.Image = Image.FromFile(Path.Combine(Application.StartupPath, "Resources", "btn_close_hover.png"));
                oldImage?.Dispose();
            };
            closeButton.MouseLeave += (s, e) =>
            {
                var oldImage = closeButton.Image;
                closeButton.Image = Image.FromFile(Path.Combine(Application.StartupPath, "Resources", "btn_close_normal.png"));
                oldImage?.Dispose();
            };
            closeButton.MouseDown += (s, e) =>
            {
                var oldImage = closeButton.Image;
                closeButton.Image = Image.FromFile(Path.Combine(Application.StartupPath, "Resources", "btn_close_press.png"));
                oldImage?.Dispose();
            };
            closeButton.Click += (s, e) =>
            {
                // Only this button closes the popup; the other click handlers activate the main
                // window without closing it.
                Close();
            };
            // A PictureBox does not dispose its image: the last one shown is released with it.
            closeButton.Disposed += (s, e) => closeButton.Image?.Dispose();
            Controls.Add(closeButton);

            // Set the location to the bottom right corner
            var workingArea = Screen.PrimaryScreen.WorkingArea;
            // The position comes from the working area's bottom-right corner. For example, 1920x1040
            // at the origin gives (1460, 810).
            this.Location = new Point(workingArea.Right - this.Width, workingArea.Bottom - this.Height);

            // 使标题和内容具有可点击状态
            titleLabel.Click += (s, e) =>
            {
                RennevexLogger.DebugLog($" title.Click");
                labelClick(notificationRespondInfo.linkUrl);
            };
            messageLabel.Click += (s, e) =>
            {
                RennevexLogger.DebugLog($" messageLabel.Click");
                labelClick(notificationRespondInfo.linkUrl);
            };
        }

        private void labelClick(string url)
        {
            // The url argument is not read; the check uses the stored notification's link, which
            // both label handlers pass in. Relative, malformed or non-web links fall back to
            // activating the main window.
            if (!string.IsNullOrEmpty(m_notificationRespondInfo?.linkUrl)
                && Uri.TryCreate(m_notificationRespondInfo.linkUrl, UriKind.Absolute, out var linkUri)
                && (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps))
            {
                try
                {
                    LauncherUtils.OpenWebInBrowser(linkUri.AbsoluteUri);
                }
                catch (Exception)
                {
                    ActiviedMainWindow();
                }
            }
            else
            {
                ActiviedMainWindow();
            }
        }

        /// <summary>
        /// Runs for clicks on the form's own surface, not on its labels or close button, which
        /// handle their own clicks.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            RennevexLogger.DebugLog($" OnMouseClick.Click");
            ActiviedMainWindow();
        }

        private void ActiviedMainWindow()
        {
            // Acts only when the first entry in Application.OpenForms is named after the
            // manifest's app_displayname; otherwise the click does nothing further.
            if (Application.OpenForms[0].Name.Equals(SettingConfigManager.GetInstance().GetManifest()["app_displayname"]))  //显示标题
            {
                Application.OpenForms[0].WindowState = FormWindowState.Normal;
                Application.OpenForms[0].ShowInTaskbar = true;
                Application.OpenForms[0].Activate();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The banner and the icon hold their files until they are disposed.
            if (disposing)
            {
                backgroundImage?.Dispose();
                iconImage?.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // 调用基类绘制方法
            base.OnPaint(e);

            // 绘制背景图片
            if (backgroundImage != null)
            {
                e.Graphics.DrawImage(backgroundImage, 0, 0, this.Width, this.Height);
            }

            // Painted after the banner so the 132-alpha black layer darkens its bottom 90 pixels,
            // and before the icon so the icon stays undimmed.
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(132, 0, 0, 0)))
            {
                Rectangle footerRect = new Rectangle(0, this.Height - FootHeight, this.Width, FootHeight);
                e.Graphics.FillRectangle(brush, footerRect); // 绘制底部区域
            }

            //绘制构图icon
            if (iconImage != null)
            {
                // The icon sits in the footer at x = 30, y = 140 + (90 - 64) / 2 + 2 = 155.
                e.Graphics.DrawImage(iconImage, Marge_Left, Height - FootHeight + (FootHeight - Icon_Size) / 2 + 2, Icon_Size, Icon_Size);
            }
        }
    }
}
