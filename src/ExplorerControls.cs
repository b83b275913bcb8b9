using System.Drawing;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// Button factories of the older pages: each button is added to its parent.
    /// </summary>
    internal static class ExplorerControls
    {
        /// <summary>
        /// A bordered button with dark text.
        /// </summary>
        public static Button Flat(string text, Color back, Control parent, int width, int height)
        {
            Button button = Theme.CreateButton(text, back, Theme.Ink, width, height);
            button.FlatAppearance.BorderSize = 1;
            parent.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// A filled button with white text.
        /// </summary>
        public static Button Primary(string text, Color back, Control parent, int width, int height)
        {
            Button button = Theme.CreateButton(text, back, Color.White, width, height);
            parent.Controls.Add(button);
            return button;
        }
    }
}
