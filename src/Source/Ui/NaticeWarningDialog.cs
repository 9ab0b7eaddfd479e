/*
 * A borderless modal dialog, centred on the screen, showing a localized title, a message and one
 * confirm button over a stretched background image. The static ShowWarning builds it, shows it
 * modally over a parent and disposes it afterwards. Pressing the button runs the supplied action
 * before closing, so the returned DialogResult tells whether that action succeeded. The button's
 * colour changes on hover, press and leave through three mouse handlers.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Rennevex.Launcher.App;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Constants;

namespace Rennevex.Launcher.Source.Ui
{
    /// <summary>
    /// 警告对话框
    /// </summary>
    public class NaticeWarningDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// Loaded in the constructor, drawn in OnPaint and released in Dispose.
        /// </summary>
        private System.Drawing.Image backgroundImage;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Native对话框提示
        /// </summary>
        /// <param name="message"></param>
        /// <param name="action"></param>
        public NaticeWarningDialog(string message, Action action)
        {
            // Must run first: it sets the 628x348 size that the label and button positions below
            // are computed from.
            InitializeComponent();

            // 自绘并支持透明背景色
            this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;

            // Image.FromFile throws if the file is missing or unreadable, so the dialog cannot be
            // built without it. The file stays open until Dispose releases the image.
            backgroundImage = Image.FromFile(Path.Combine(Application.StartupPath, "Resources", "dialog_bg.png"));

            // 1.标题
            Label titleLabel = new Label
            {
                Text = Constants.Common.LocalDialogTitle[AppSettings.Instance.Language_index],
                Size = new Size(this.Width, 48),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(LauncherApplication.GetInstance().GetFontStyle(), 12, FontStyle.Bold),
                ForeColor = ColorTranslator.FromHtml("#000000"),
                BackColor = Color.Transparent
            };

            // The title spans the full dialog width in a 48-pixel band at the top; its text is
            // picked from the localized title list by the saved language index.
            this.Controls.Add(titleLabel);

            // 2、信息
            Label messageLabel = new Label
            {
                Text = message,
                Font = new Font(LauncherApplication.GetInstance().GetFontStyle(), 11),
                ForeColor = ColorTranslator.FromHtml("#333333"),
                Size = new Size(this.Width, this.Height / 2),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent,
                Location = new Point(0, ((this.Height - this.Height / 2) / 2) - 18),
                Padding = new Padding(24, 0, 24, 0),
                AutoSize = false
            };

            // With a 348-pixel height the message label is 174 high and starts at y = (348 - 174)
            // / 2 - 18 = 69, leaving the bottom area to the button.
            this.Controls.Add(messageLabel);

            // The button is centred horizontally near the bottom edge: x = (628 - 228) / 2 = 200,
            // y = 348 - 68 - 8 = 272.
            Button sureButton = new Button
            {
                Size = new Size(228, 56),
                Location = new Point((this.Width - 228) / 2, this.Height - 68 - 8),

                BackColor = ColorTranslator.FromHtml("#c66030"),
                ForeColor = ColorTranslator.FromHtml("#ffffff"),
                Text = @"Comfirm",
                Font = new Font(LauncherApplication.GetInstance().GetFontStyle(), 9.5f),
                Cursor = Cursors.Hand
            };
            sureButton.FlatStyle = FlatStyle.Flat;
            sureButton.FlatAppearance.BorderSize = 0;
            sureButton.FlatAppearance.BorderColor = Color.DarkOrange;
            sureButton.BringToFront();
            // Enter, leave and down each set a fixed colour; leaving restores the resting colour
            // set above.
            sureButton.MouseEnter += SureButton_MouseEnter;
            sureButton.MouseLeave += SureButton_MouseLeave;
            sureButton.MouseDown += SureButton_MouseDown;
            // The dialog closes with OK when the action ran, and with Abort when it threw; the
            // error goes to the console.
            sureButton.Click += (o, e) =>
            {
                try
                {
                    action.Invoke();
                    DialogResult = DialogResult.OK;
                    this.Close();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($@"执行确认动作时出错: {ex.Message}");
                    DialogResult = DialogResult.Abort;
                    this.Close();
                }
            };
            Controls.Add(sureButton);
        }

        /// <summary>
        /// 确认按钮鼠标移入事件
        /// </summary>
        private void SureButton_MouseEnter(object sender, EventArgs e)
        {
            if (sender is Button button)
                button.BackColor = ColorTranslator.FromHtml("#dc743c");
        }

        /// <summary>
        /// 确认按钮鼠标移出事件
        /// </summary>
        private void SureButton_MouseLeave(object sender, EventArgs e)
        {
            if (sender is Button button)
            {
                button.BackColor = ColorTranslator.FromHtml("#c66030");
                button.ForeColor = ColorTranslator.FromHtml("#ffffff");
            }
        }

        /// <summary>
        /// 确认按钮鼠标按下事件
        /// </summary>
        private void SureButton_MouseDown(object sender, MouseEventArgs e)
        {
            if (sender is Button button)
            {
                button.BackColor = ColorTranslator.FromHtml("#8a4322");
                button.ForeColor = ColorTranslator.FromHtml("#ffffff");
            }
        }


        private void NaticeWarningDialog_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// 绘制背景
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            // 调用基类绘制方法
            base.OnPaint(e);

            // 绘制背景图片
            if (backgroundImage != null)
            {
                // The image is stretched over the whole form, and the transparent labels let it
                // show through.
                e.Graphics.DrawImage(backgroundImage, 0, 0, this.Width, this.Height);
            }
        }

        /// <summary>
        /// 显示警告对话框
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="message"></param>
        /// <param name="confirmAction">点击确认按钮后执行的动作</param>
        /// <returns></returns>
        public static DialogResult ShowWarning(Form parent, string message, Action confirmAction)
        {
            // The using block disposes the dialog, and with it the background image, as soon as
            // the modal loop returns.
            using (var dialog = new NaticeWarningDialog(message, confirmAction))
            {
                return dialog.ShowDialog(parent);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            if (disposing)
            {
                backgroundImage?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets only the base form properties; every visible control is created in the constructor
        /// after this returns.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(11F, 24F);
            AutoScaleMode = AutoScaleMode.Font;
            Name = "NaticeWarningDialog";
            Padding = new Padding(24, 0, 24, 0);
            Size = new Size(628, 348);
            Load += NaticeWarningDialog_Load;
            ResumeLayout(false);
        }
    }
}
