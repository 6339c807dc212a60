/*
 * Prints or previews the schedule shown by a SchedularForm through one PrintDocument that the page
 * setup, print and preview dialogs share. The buttons open those dialogs. A print job raises
 * BeginPrint, which resets the page count, and then PrintPage for each page. PrintPage turns the
 * page setup's paper size and margins from hundredths of an inch into device pixels, draws the
 * date title, and hands a shifted Graphics to the form's drawing methods. Day schedules are split
 * across pages by row, with printed_pages and daypt_pos carrying the position between PrintPage
 * calls, while week and month schedules take one page.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EvreMex.Plugin.Schedular
{
    public partial class PrintForm : Form
    {
        /// <summary>
        /// printed_pages counts pages already printed in this job, and daypt_pos is the first day
        /// row for the next page.
        /// </summary>
        private int printed_pages, daypt_pos;
        /// <summary>
        /// Supplies the schedule type, day rows, date title and drawing methods that PrintPage
        /// uses; the constructor sets it.
        /// </summary>
        private SchedularForm sform;
        public PrintForm(SchedularForm sform)
        {
            InitializeComponent();
            this.sform = sform;
        }

        private void btnPageSetting_Click(object sender, EventArgs e)
        {
            // Choices made here land in page.PageSettings, which PrintPage reads for paper size
            // and margins on every page.
            page.ShowDialog();
        }

        private void btnPrint_Click(object sender, EventArgs e)
        {
            // A cancelled dialog prints nothing; otherwise the job goes to the printer picked in
            // the dialog, since print.Document is pdoc.
            if (print.ShowDialog() == DialogResult.Cancel)
                return;
            pdoc.Print();
        }

        private void pdoc_BeginPrint(object sender, System.Drawing.Printing.PrintEventArgs e)
        {
            // Every job starts at the first day row: the print and preview buttons' jobs, and one
            // that the preview window starts.
            printed_pages = 0;
        }

        private void btnPreview_Click(object sender, EventArgs e)
        {
            preview.ClientSize = new Size(600, 800);
            // Mono's print dialog wraps the document's controller in a status dialog, and Mono's
            // preview prints through such a controller instead of its own; so the preview starts
            // with none. It leaves its own controller on the document, so that a later Print would
            // go to the preview; the document's controller is put back.
            System.Drawing.Printing.PrintController controller = pdoc.PrintController;
            pdoc.PrintController = null;
            preview.ShowDialog();
            pdoc.PrintController = controller;
        }
        private int CentiToPixel(float cm, float dpi)
        {
            // 2.54 cm make an inch, so 0.5 cm at 300 dpi gives (int)(150 / 2.54) = 59 pixels; the
            // cast truncates.
            return (int)(cm * dpi / 2.54f);
        }
        private int InchToPixel(int inch100, float dpi)
        {
            // Paper sizes and margins come in hundredths of an inch, so 850 at 300 dpi gives 2550
            // pixels.
            return (int)(dpi * inch100 / 100f);
        }
        

        private void pdoc_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
        {
            Graphics g = e.Graphics;
            // Pixel units make the sizes from the two helpers match the drawing coordinates.
            g.PageUnit = GraphicsUnit.Pixel;
            int width = InchToPixel(page.PageSettings.PaperSize.Width, g.DpiX);
            int height = InchToPixel(page.PageSettings.PaperSize.Height, g.DpiY);
            // The clone is converted in place, so the page setup's own margins stay in hundredths
            // of an inch for the next page.
            System.Drawing.Printing.Margins margins = (System.Drawing.Printing.Margins)(page.PageSettings.Margins.Clone());
            margins.Top = InchToPixel(margins.Top, g.DpiY);
            margins.Bottom = InchToPixel(margins.Bottom, g.DpiY);
            margins.Left = InchToPixel(margins.Left, g.DpiX);
            margins.Right = InchToPixel(margins.Right, g.DpiX);
            // At 100 dpi on an 850 by 1100 sheet with margins of 100, the area is (100, 100, 650,
            // 900).
            Rectangle rect = new Rectangle(margins.Left, margins.Top, width - (margins.Right + margins.Left), height - (margins.Bottom + margins.Top));
            if (e.PageSettings.Landscape)
            {
                // Swapping both axes turns the area sideways, so (100, 100, 650, 900) becomes
                // (100, 100, 900, 650).
                rect = new Rectangle(rect.Y, rect.X, rect.Height, rect.Width);
            }
            switch (sform.ScheduleType)
            {
                case ScheduleType.Day:
                    if (printed_pages == 0)
                        daypt_pos = 0;
                    // Rows not yet printed, counted from the first row of this page.
                    int total_rows = sform.DayData.list.Count - daypt_pos;
                    int row_height = CentiToPixel(0.5f, g.DpiY);
                    // A page holds the title row and the schedule, which is now_rows + 2 rows high.
                    int now_rows = rect.Height / row_height - 3;
                    // On the last page only the remaining rows are drawn. At 100 dpi a row is 19
                    // pixels, so a 900 pixel area gives 47 - 3 = 44 rows, or 30 if only 30 remain.
                    if (now_rows > total_rows)
                        now_rows = total_rows;
                    int scheduler_height = row_height * (now_rows + 2);

                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    float title_fontheight = row_height * 0.9f;
                    // A title font below one pixel is not drawn, and the schedule still prints.
                    if (title_fontheight >= 1)
                    {
                        Font f = new Font(FontFamily.GenericSansSerif, title_fontheight,
                            GraphicsUnit.Pixel);
                        StringFormat format = new StringFormat();
                        format.LineAlignment = StringAlignment.Center;
                        format.Alignment = StringAlignment.Center;
                        // NoClip lets the title overflow its one-row box instead of being cut.
                        format.FormatFlags |= StringFormatFlags.NoClip;
                        g.DrawString(sform.DateTitle,
                            f, Brushes.Black, new Rectangle(rect.Left, rect.Top, rect.Width,
                            row_height), format);
                        format.Dispose();
                        f.Dispose();
                    }

                    Matrix m3 = new Matrix();
                    // Shifting the origin below the title row lets the day schedule draw from (0,
                    // 0).
                    m3.Translate(rect.Left, rect.Top+row_height, MatrixOrder.Append);
                    g.Transform = m3;
                    // The rows from daypt_pos, now_rows of them, are drawn across the area's
                    // width.
                    sform.DrawDaySchedular(true, g, rect.Width, scheduler_height,daypt_pos,now_rows);

                    // Resetting keeps the shift from adding to later drawing on this Graphics.
                    g.ResetTransform();
                    m3.Dispose();
                    daypt_pos += now_rows;
                    // Since printed_pages is now above 0, the next page keeps daypt_pos and continues
                    // from the remaining rows.
                    if (daypt_pos < sform.DayData.list.Count)
                    {
                        // HasMorePages makes the job raise PrintPage again for the next page.
                        e.HasMorePages = true;
                        printed_pages++;
                    }
                    else
                        e.HasMorePages = false;
                    break;
                case ScheduleType.Week:
                case ScheduleType.Month:
                    // The title takes a thirtieth of the area's height, so 30 pixels of 900.
                    int title_height = rect.Height / 30;
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    if (title_height >= 1)
                    {
                        Font f = new Font(FontFamily.GenericSansSerif, title_height,
                            GraphicsUnit.Pixel);
                        StringFormat format = new StringFormat();
                        format.LineAlignment = StringAlignment.Center;
                        format.Alignment = StringAlignment.Center;
                        g.DrawString(sform.DateTitle,
                            f, Brushes.Black, new Rectangle(rect.Left, rect.Top, rect.Width,
                            title_height), format);
                        format.Dispose();
                        f.Dispose();
                    }
                    // The schedule goes in the area left below the title.
                    rect.Y += title_height;
                    rect.Height -= title_height;

                    int scheduler_width;
                    if (sform.ScheduleType == ScheduleType.Month)
                    {
                        scheduler_width = rect.Width;
                        // Month pages keep a 203 by 180 shape, so a width of 650 gives a height of
                        // 117000 / 203 = 576.
                        scheduler_height = (scheduler_width * 180) / 203;
                    }
                    else
                    {
                        scheduler_width = rect.Width;
                        // Week pages fill the whole remaining area.
                        scheduler_height = rect.Height;
                    }

                    Rectangle prect = Schedular.util.GetPictureRect(rect,
                        new Size(scheduler_width, scheduler_height));

                    Matrix m2 = new Matrix();
                    // Only the horizontal position and the size of prect are used; drawing starts
                    // at the top of the area below the title.
                    m2.Translate(prect.Left, rect.Top, MatrixOrder.Append);
                    g.Transform = m2;

                    if (sform.ScheduleType == ScheduleType.Month)
                        sform.DrawMonthSchedular(true, g, prect.Width, prect.Height);
                    else
                        sform.DrawWeekSchedular(true, g, prect.Width, prect.Height);
                    g.ResetTransform();
                    m2.Dispose();
                    break;
            }
            
        }
    }
}
