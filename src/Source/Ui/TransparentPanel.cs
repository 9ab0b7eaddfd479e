/*
 * A panel that paints one translucent colour over its whole client area, with the alpha and colour
 * set through two properties.
 */
using Rennevex.Launcher.App;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Constants;
using Rennevex.Launcher.Source.App;
using Rennevex.Launcher.Source.Utils;
using System.Drawing;
using System.Windows.Forms;

namespace Rennevex.Launcher.Source.Ui
{
    public class TransparentPanel : Panel
    {
        /// <summary>
        /// 设置面板透明度值
        /// </summary>
        public int Alpha { get; set; } = 128;

        /// <summary>
        /// 背景填充色，建议使用纯色不然混合后的颜色可能出现异常
        /// </summary>
        public Color FillColor { get; set; } = Color.Black;

        /// <summary>
        /// Fills after the base paint so the overlay covers it; Color.FromArgb throws if Alpha is
        /// outside 0 to 255.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            // 调用基类绘制方法
            base.OnPaint(e);

            // 绘制半透明矩形
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(Alpha, FillColor)))
            {
                e.Graphics.FillRectangle(brush, ClientRectangle);
            }
        }
    }
}
