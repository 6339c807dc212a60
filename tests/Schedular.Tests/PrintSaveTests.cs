/*
 * Checks printing, saving and update handling of the schedule form inside the host. Preview
 * renders a print job into page bitmaps, whose pixels the layout tests measure. The print-window
 * tests answer each modal window through HostRun.OnModal and count the PDF files written into a
 * folder under the user's documents. The save test fills in the save dialog and reads the written
 * image back. The last test calls NotifyUpdate directly and checks whether MonthData and DayData
 * are read again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EvreMex.Plugin;
using EvreMex.Plugin.Schedular;
using Xunit;

namespace SchedularTests
{
    public class PrintSaveTests
    {
        static readonly DateTime Today = DateTime.Today;

        static IEnumerable<Control> All(Control parent)
        {
            // The walk is depth first, each control before its children, so controls nested deep
            // inside a dialog are found too.
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control d in All(c))
                    yield return d;
            }
        }

        /// <summary>
        /// The pages of a print job of the print window, as its preview makes them.
        /// </summary>
        static Bitmap[] Preview(PrintForm print)
        {
            // pdoc is PrintForm's private document, reached by reflection. A
            // PreviewPrintController makes Print render the pages in memory rather than send them
            // to a printer. Each page image is then drawn into a Bitmap so its pixels can be read.
            // The controller stays set on pdoc for later jobs.
            PrintDocument pdoc = (PrintDocument)typeof(PrintForm).GetField("pdoc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(print);
            PreviewPrintController preview = new PreviewPrintController();
            pdoc.PrintController = preview;
            pdoc.Print();
            return preview.GetPreviewPageInfo().Select(i => new Bitmap(i.Image)).ToArray();
        }

        static bool Dark(Color c)
        {
            // Near-white counts as paper: a pixel is dark when any channel is below 200.
            return c.R < 200 || c.G < 200 || c.B < 200;
        }

        [Fact]
        public void DayPrintsEveryEntryOnceOverFullPages()
        {
            using (HostRun run = new HostRun())
            {
                // Sixty entries that each span the whole of today, so every one of them belongs in
                // the day view.
                for (int i = 0; i < 60; i++)
                    run.Add("E" + i, Today, Today.AddDays(1));
                HostRun.Ui(delegate
                {
                    SchedularForm form = run.Start();
                    HostRun.Click(form, "tsBtnDay");
                    // The second job, as the preview window's print button starts it, prints the same pages.
                    PrintForm print = new PrintForm(form);
                    Preview(print);
                    Bitmap[] pages = Preview(print);
                    // Each entry's bar fills its row; count the rows with a bar down the page's middle.
                    List<int> rows = new List<int>();
                    foreach (Bitmap page in pages)
                    {
                        int bars = 0;
                        bool inBar = false;
                        for (int y = 0; y < page.Height; y++)
                        {
                            // The scan runs down the column at two thirds of the page width. A bar
                            // pixel is dark and coloured, with red and blue differing by more than
                            // 20, so grey or black text and lines are ignored. Each unbroken run
                            // of bar pixels counts as one row.
                            Color c = page.GetPixel(page.Width * 2 / 3, y);
                            bool bar = Dark(c) && Math.Abs(c.R - c.B) > 20;
                            if (bar && !inBar)
                                bars++;
                            inBar = bar;
                        }
                        rows.Add(bars);
                    }
                    // A total of 60 across all pages means no entry was lost or printed twice.
                    Assert.Equal(60, rows.Sum());
                    // Every page but the last must hold as many rows as the first. With only one
                    // page, the left side would be empty and the assertion would fail, so the
                    // entries must need at least two pages.
                    Assert.Equal(new[] { rows[0] }, rows.Take(rows.Count - 1).Distinct());
                    // There must be at least 40 rows a page, and the page count must be 60 divided
                    // by that number, rounded up. For example, with 45 rows a page, (60 + 44) / 45
                    // = 2 pages, the last holding 15. Since two pages are needed, rows[0] is at
                    // most 59.
                    Assert.True(rows[0] >= 40 && rows.Count == (60 + rows[0] - 1) / rows[0]);
                });
            }
        }

        [Fact]
        public void MonthAndWeekFitOnePageUnderTheTitle()
        {
            using (HostRun run = new HostRun())
            {
                run.Add("A", Today.AddHours(9), Today.AddHours(10));
                HostRun.Ui(delegate
                {
                    SchedularForm form = run.Start();
                    foreach (string view in new[] { "tsBtnMonth", "tsBtnWeek" })
                    {
                        HostRun.Click(form, view);
                        // Single requires the view to print on exactly one page.
                        Bitmap page = Preview(new PrintForm(form)).Single();
                        Rectangle ink = Rectangle.Empty;
                        bool title = false;
                        for (int y = 0; y < page.Height; y++)
                            for (int x = 0; x < page.Width; x++)
                                if (Dark(page.GetPixel(x, y)))
                                {
                                    // ink grows into the bounding box of every dark pixel on the
                                    // page.
                                    ink = ink.IsEmpty ? new Rectangle(x, y, 1, 1) : Rectangle.Union(ink, new Rectangle(x, y, 1, 1));
                                    // Between the margins the page is 1122 − 2 × 94 = 934 pixels
                                    // high, and a thirtieth of that is 31. Any ink above 94 + 31 −
                                    // 2 = 123 therefore lies in the title band, with two pixels of
                                    // slack.
                                    title |= y < 94 + 31 - 2;
                                }
                        // A4 at the preview's 96 dpi is 793 by 1122 with 94 margins: the drawing
                        // fills the width between them, under a title 1/30 of the height.
                        Assert.True(ink.Left >= 94 && ink.Top >= 94 && ink.Bottom <= 1122 - 94, view + " " + ink);
                        // 793 − 2 × 94 = 605 is the width between the margins; the drawing may
                        // fall up to 6 pixels short of it.
                        Assert.InRange(ink.Width, 605 - 6, 605);
                        Assert.True(title, view);
                    }
                });
            }
        }
    
        static ToolStripItem FileMenu(HostRun run, string name)
        {
            // Items[0] is the host's File menu, whose entries are named Print, Save and SaveAs.
            return ((ToolStripMenuItem)run.Main.MainMenuStrip.Items[0]).DropDownItems[name];
        }

        /// <summary>
        /// The number of PDF files that the printer queue has written.
        /// </summary>
        static int Printed()
        {
            // Creating the folder first keeps GetFiles from throwing when nothing has been printed
            // yet.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PDF");
            Directory.CreateDirectory(folder);
            return Directory.GetFiles(folder, "*.pdf").Length;
        }

        /// <summary>
        /// Waits up to 30 seconds for a PDF file beyond the given number.
        /// </summary>
        static void WaitPrinted(int before)
        {
            // The count is polled every 200 ms. On timeout the method returns quietly, and the
            // caller's count assertion reports the failure.
            DateTime until = DateTime.Now.AddSeconds(30);
            while (Printed() == before && DateTime.Now < until)
                System.Threading.Thread.Sleep(200);
        }

        [Fact]
        public void PrintWindowPreviewsThenSendsThePagesToThePrinterQueue()
        {
            // The count is taken before the run, so only files from this test are compared.
            int before = Printed();
            using (HostRun run = new HostRun())
                HostRun.Ui(delegate
                {
                    run.Start();
                    // Each OnModal handler is set up before the click that opens its window,
                    // because a click that shows a modal window returns only once that window has
                    // closed. Here the preview is opened and closed first, then Print is pressed
                    // and the dialog it brings up is accepted.
                    HostRun.OnModal(delegate(Form print)
                    {
                        HostRun.OnModal(delegate(Form preview) { preview.Close(); });
                        ((Button)print.Controls["btnPreview"]).PerformClick();
                        HostRun.OnModal(delegate(Form dialog) { ((Button)dialog.AcceptButton).PerformClick(); });
                        ((Button)print.Controls["btnPrint"]).PerformClick();
                        print.Close();
                    });
                    // This click opens the print window and returns only after the handler above
                    // has closed it.
                    FileMenu(run, "Print").PerformClick();
                });
            // The file may appear only after the print window has closed, so the count is polled
            // outside the UI run.
            WaitPrinted(before);
            // Exactly one new file is allowed: the preview shown before printing must not have
            // sent anything.
            Assert.Equal(before + 1, Printed());
        }

        [Fact]
        public void PreviewAfterPrintShowsThePagesAndSendsNothingToTheQueue()
        {
            int before = Printed();
            int pages = 0;
            using (HostRun run = new HostRun())
                HostRun.Ui(delegate
                {
                    run.Start();
                    HostRun.OnModal(delegate(Form print)
                    {
                        // This time Print is pressed first and Preview after it.
                        HostRun.OnModal(delegate(Form dialog) { ((Button)dialog.AcceptButton).PerformClick(); });
                        ((Button)print.Controls["btnPrint"]).PerformClick();
                        HostRun.OnModal(delegate(Form preview)
                        {
                            PrintPreviewControl control = All(preview).OfType<PrintPreviewControl>().Single();
                            // The page count is read by reflection from the preview control's
                            // private page_infos array.
                            pages = ((PreviewPageInfo[])typeof(PrintPreviewControl).GetField("page_infos", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(control)).Length;
                            preview.Close();
                        });
                        ((Button)print.Controls["btnPreview"]).PerformClick();
                        print.Close();
                    });
                    FileMenu(run, "Print").PerformClick();
                });
            Assert.Equal(1, pages);
            WaitPrinted(before);
            // WaitPrinted returns as soon as one new file appears, so five more seconds give a
            // second file from the preview time to show up before the check that only one arrived.
            System.Threading.Thread.Sleep(5000);
            Assert.Equal(before + 1, Printed());
        }

        [Fact]
        public void SaveWritesTheViewInTheFormatOfTheExtension()
        {
            using (HostRun run = new HostRun())
                HostRun.Ui(delegate
                {
                    run.Start();
                    foreach (string ext in new[] { ".png", ".jpg" })
                    {
                        // Each format gets a fresh temporary name, so files left from earlier runs
                        // cannot collide.
                        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
                        HostRun.OnModal(delegate(Form dialog)
                        {
                            // The file-name box is found as the single combo box showing the
                            // default name notitle.png, and it is given the full path.
                            All(dialog).OfType<ComboBox>().Single(c => c.Text == "notitle.png").Text = file;
                            ((Button)dialog.AcceptButton).PerformClick();
                        });
                        FileMenu(run, "SaveAs").PerformClick();
                        // Image.FromFile keeps the file open until the image is disposed, so the
                        // using block ends before File.Delete.
                        using (Image image = Image.FromFile(file))
                        {
                            // The format must follow the extension, and the saved picture must be
                            // 800 by 700.
                            Assert.Equal(ext == ".png" ? ImageFormat.Png : ImageFormat.Jpeg, image.RawFormat);
                            Assert.Equal(new Size(800, 700), image.Size);
                        }
                        File.Delete(file);
                    }
                });
        }

        [Fact]
        public void NotifyUpdateRereadsOnlyForACardInTheShownPeriod()
        {
            using (HostRun run = new HostRun())
                HostRun.Ui(delegate
                {
                    SchedularForm form = run.Start();
                    // The array is kept for a reference comparison: Assert.Same passes only while
                    // the form still holds this array, that is, while it has not read the month
                    // again.
                    MonthCellData[] shown = form.MonthData;
                    // A card a year away lies outside the shown month, so notifying it must leave
                    // MonthData alone; so must "Open", which has no end date.
                    int id = run.Add("Later", Today.AddYears(1), Today.AddYears(1).AddHours(1));
                    form.NotifyUpdate(UpdateType.AddCard, run.Table, new object[] { id });
                    Assert.Same(shown, form.MonthData);
                    id = run.Add("Open", Today.AddYears(1), null);
                    form.NotifyUpdate(UpdateType.AddCard, run.Table, new object[] { id });
                    Assert.Same(shown, form.MonthData);
                    // A card today lies inside the month, so the form must read it. No other entry
                    // exists today, so "New" is the day's first regular entry.
                    id = run.Add("New", Today.AddHours(9), Today.AddHours(10));
                    form.NotifyUpdate(UpdateType.AddCard, run.Table, new object[] { id });
                    Assert.Equal("New", form.MonthData.Single(c => c.date == Today).regular[0].title);
                    // The title is changed in the database directly, and UpdataCard must make the
                    // form read it again.
                    run.Exec("UPDATE SCHEDULE SET TITLE = 'Changed' WHERE ID = @p0", id);
                    form.NotifyUpdate(UpdateType.UpdataCard, run.Table, new object[] { id });
                    Assert.Equal("Changed", form.MonthData.Single(c => c.date == Today).regular[0].title);
                    // The last day of a month that ends on a Saturday is the last one shown.
                    DateTime last = SchedularForm.GetLastDay(Today);
                    // Each step goes to the day after the current month end and takes that month's
                    // last day, so the loop walks from month end to month end until one falls on a
                    // Saturday.
                    while (last.DayOfWeek != DayOfWeek.Saturday)
                        last = SchedularForm.GetLastDay(last.AddDays(1));
                    // Setting the toolbar's date control moves the view to that month, and pumping
                    // lets the change take effect before the notification.
                    form.MainToolStrip.Items.OfType<ToolStripDate>().Single().Value = last;
                    HostRun.Pump();
                    id = run.Add("Last", last.AddHours(10), last.AddHours(11));
                    form.NotifyUpdate(UpdateType.AddCard, run.Table, new object[] { id });
                    // regular can hold null slots, and these are skipped.
                    Assert.Contains(form.MonthData.Last().regular, d => d != null && d.title == "Last");
                    // The day view on a day after the month drawn last reads its own day again.
                    HostRun.Click(form, "tsBtnDay");
                    // Three days after a Saturday month end lies in the next month, outside the
                    // month grid drawn last.
                    form.MainToolStrip.Items.OfType<ToolStripDate>().Single().Value = last.AddDays(3);
                    HostRun.Pump();
                    id = run.Add("Day", last.AddDays(3).AddHours(14), last.AddDays(3).AddHours(15));
                    form.NotifyUpdate(UpdateType.AddCard, run.Table, new object[] { id });
                    // The day view must read its own day again and list the new entry.
                    Assert.Contains(form.DayData.list, d => d.title == "Day");
                });
        }
    }
}
