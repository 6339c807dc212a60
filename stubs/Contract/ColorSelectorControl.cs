// Stand-in for the host program's colour selector: the host is not available here. A grid of
// colour swatches; a click on one sets SelectedColor and raises ItemSelected.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EvreMex.Tool
{
    public class ColorSelectorControl : Control
    {
        const int Columns = 6;
        const int Swatch = 20;

        static readonly Color[] palette = new Color[]
        {
            Color.Red, Color.Orange, Color.Yellow, Color.Lime, Color.Cyan, Color.Blue,
            Color.Magenta, Color.Pink, Color.Gold, Color.LightGreen, Color.LightBlue, Color.Violet,
            Color.Maroon, Color.Olive, Color.Green, Color.Teal, Color.Navy, Color.Purple,
            Color.White, Color.Silver, Color.Gray, Color.DimGray, Color.Brown, Color.Black
        };

        private Color selected = Color.Empty;

        public event EventHandler ItemSelected;

        public ColorSelectorControl()
        {
            this.Size = new Size(Columns * Swatch, (palette.Length / Columns) * Swatch);
        }

        public Color SelectedColor
        {
            get { return selected; }
        }

        private Rectangle SwatchRect(int index)
        {
            return new Rectangle((index % Columns) * Swatch, (index / Columns) * Swatch, Swatch, Swatch);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            for (int i = 0; i < palette.Length; i++)
            {
                Rectangle r = SwatchRect(i);
                r.Inflate(-2, -2);
                using (SolidBrush brush = new SolidBrush(palette[i]))
                {
                    e.Graphics.FillRectangle(brush, r);
                }
                e.Graphics.DrawRectangle(palette[i] == selected ? Pens.Black : Pens.Gray, r);
            }
            base.OnPaint(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            for (int i = 0; i < palette.Length; i++)
            {
                if (SwatchRect(i).Contains(e.Location))
                {
                    selected = palette[i];
                    Invalidate();
                    if (ItemSelected != null)
                        ItemSelected(this, EventArgs.Empty);
                    return;
                }
            }
        }
    }
}
