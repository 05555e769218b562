// Stand-in for the CustomControl library's controls (no package provides CustomControl):
// thin subclasses of the standard WinForms controls with the properties UPyTool sets.
using CustomControl.Style;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CustomControl.Controls
{
    public class UIForm : Form
    {
        public bool ShowRadius { get; set; }
        public bool ShowRect { get; set; }
        public bool ShowTitleIcon { get; set; }
    }

    public class UIPanel : Panel
    {
        public Color RectColor { get; set; }
        public UIStyle Style { get; set; }
    }

    public class ToolStripEx : ToolStrip
    {
    }

    /// <summary>Flat button whose fill, border and text colours follow the mouse state.</summary>
    public class UIButton : Button
    {
        private Color fillColor = Color.FromArgb(49, 66, 108);
        private Color rectColor = Color.FromArgb(49, 66, 108);

        public UIButton()
        {
            FlatStyle = FlatStyle.Flat;
            ForeColor = Color.White;
            ApplyColors(fillColor, rectColor, ForeColor);
        }

        public UIStyle Style { get; set; }
        public bool StyleCustomMode { get; set; }
        public Color FillColor { get => fillColor; set { fillColor = value; ApplyColors(value, rectColor, ForeColor); } }
        public Color FillHoverColor { get; set; } = Color.FromArgb(49, 63, 96);
        public Color FillPressColor { get; set; } = Color.FromArgb(102, 113, 137);
        public Color FillSelectedColor { get; set; } = Color.FromArgb(102, 113, 137);
        public Color RectColor { get => rectColor; set { rectColor = value; ApplyColors(fillColor, value, ForeColor); } }
        public Color RectHoverColor { get; set; } = Color.FromArgb(49, 63, 96);
        public Color RectPressColor { get; set; } = Color.FromArgb(102, 113, 137);
        public Color RectSelectedColor { get; set; } = Color.FromArgb(102, 113, 137);
        public Color ForeHoverColor { get; set; } = Color.White;
        public Color ForePressColor { get; set; } = Color.White;
        public Color ForeSelectedColor { get; set; } = Color.White;

        private Color normalFore;

        /// <summary>The background is the fill colour; a BackColor set from outside is not used.</summary>
        public override Color BackColor
        {
            get => base.BackColor;
            set { }
        }

        private void ApplyColors(Color fill, Color rect, Color fore)
        {
            base.BackColor = fill;
            FlatAppearance.BorderColor = rect;
            FlatAppearance.MouseOverBackColor = FillHoverColor;
            FlatAppearance.MouseDownBackColor = FillPressColor;
            base.ForeColor = fore;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            normalFore = ForeColor;
            ApplyColors(FillHoverColor, RectHoverColor, ForeHoverColor);
            base.OnMouseEnter(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            ApplyColors(FillPressColor, RectPressColor, ForePressColor);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            ApplyColors(FillHoverColor, RectHoverColor, ForeHoverColor);
            base.OnMouseUp(e);
        }

        /// <summary>The text is centred in the whole client area, so a short button still shows it.</summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            ApplyColors(fillColor, rectColor, normalFore.IsEmpty ? ForeColor : normalFore);
            base.OnMouseLeave(e);
        }
    }

    /// <summary>Tab control that paints its own tab headers in its tab colours.</summary>
    public class UITabControl : TabControl
    {
        public UIMenuStyle MenuStyle { get; set; }
        public Color TabBackColor { get; set; }
        public Color TabSelectedColor { get; set; }
        public Color TabUnSelectedForeColor { get; set; }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            var selected = e.Index == SelectedIndex;
            var bounds = GetTabRect(e.Index);
            using (var back = new SolidBrush(selected ? TabSelectedColor : TabBackColor))
                e.Graphics.FillRectangle(back, bounds);
            TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, bounds, selected ? ForeColor : TabUnSelectedForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            base.OnDrawItem(e);
        }
    }

    /// <summary>Tree view whose node text is owner-drawn through its DrawNode event.</summary>
    public class TreeViewCostum : TreeView
    {
        public TreeViewCostum()
        {
            DrawMode = TreeViewDrawMode.OwnerDrawText;
        }
    }
}
