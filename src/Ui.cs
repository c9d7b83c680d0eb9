/*
 * Shared light-theme palette held as static read-only colours, fixed once the type initialises;
 * every one is fully opaque, since the three-argument FromArgb sets alpha to 255.
 */
using System.Drawing;

namespace SydaTia {
    // 启动器浅色调：白页面、浅灰发线，绿色品牌 / 蓝色链接 /
    // 红色危险，另有深灰重按钮色。
    internal static class Ui {
        public static readonly Color Page = Color.FromArgb(255, 255, 255);   // 白页面
        public static readonly Color Hair = Color.FromArgb(226, 231, 238);   // 1px 发线
        public static readonly Color LogBg = Color.FromArgb(249, 251, 253);  // 日志底
        public static readonly Color Ink = Color.FromArgb(26, 34, 51);       // 墨字 / 深色按钮
        public static readonly Color Sub = Color.FromArgb(138, 148, 166);    // 灰辅助
        public static readonly Color Green = Color.FromArgb(22, 158, 112);   // 绿品牌
        public static readonly Color Blue = Color.FromArgb(37, 111, 235);    // 蓝链接
        public static readonly Color Red = Color.FromArgb(198, 60, 52);      // 红危险
        public static readonly Color Grey = Color.FromArgb(58, 72, 94);      // 深灰重按钮
        /// <summary>
        /// Darker than Hair but far lighter than Sub, so bordered buttons stand out on the white
        /// Page.
        /// </summary>
        public static readonly Color BtnBorder = Color.FromArgb(210, 219, 231);
        /// <summary>
        /// A pale tint of Red, for borders around danger buttons.
        /// </summary>
        public static readonly Color RedBorder = Color.FromArgb(236, 178, 172);
        /// <summary>
        /// Lighter than Sub, so the close button stays muted.
        /// </summary>
        public static readonly Color Ghost = Color.FromArgb(206, 213, 224);  // 关闭按钮
    }
}
