/*
 * Drives the schedule form's month view with simulated mouse input and checks each result: a popup
 * for an entry with a body, cards given to database forms by double click or context menu,
 * recolouring a category, the menu of the "other" row, and panning by drag. Start fills one day
 * with seven entries and opens the form. Row turns a day and bar row into a point on the picture,
 * and Click and Mouse send button events to that point. Menu and Bottoms read back the context
 * menu that opened and the colours the view draws, and Cards reads the lines of every database
 * form in the host's tree.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EvreMex.Plugin.Schedular;
using EvreMex.Tool;
using Host;
using Xunit;

namespace SchedularTests
{
    /// <summary>
    /// Mouse actions on the month view's entries; seven entries on one Monday put three in "other".
    /// </summary>
    public class EntryTests
    {
        /// <summary>
        /// First is the first of this month, and Sunday is the Sunday on or before it, since
        /// DayOfWeek counts Sunday as 0. Day, eight days later, is the Monday of the grid's second
        /// week, always between the 2nd and the 9th: for a month that starts on a Wednesday, Sunday
        /// is three days before the first and Day is the 6th.
        /// </summary>
        static readonly DateTime First = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        static readonly DateTime Sunday = First.AddDays(-(int)First.DayOfWeek);
        static readonly DateTime Day = Sunday.AddDays(8);

        /// <summary>
        /// Records every tool strip that is painted, context menus among them.
        /// </summary>
        class Painted : ToolStripProfessionalRenderer
        {
            public readonly List<ToolStrip> Strips = new List<ToolStrip>();

            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
            {
                // A strip that is painted several times is added several times; Menu only needs
                // the most recent ContextMenuStrip.
                Strips.Add(e.ToolStrip);
                base.OnRenderToolStripBackground(e);
            }
        }

        static SchedularForm Start(HostRun run)
        {
            string[] titles = { "A", "B", "C", "D", "E", "F", "G" };
            // Entry i runs from 8+i to 9+i o'clock, so A is 8:00 to 9:00 and G is 14:00 to 15:00.
            // Only A gets a body and only C gets the Private category; the rest are Work. The card
            // assertions expect these entries to carry IDs 1 to 7 in this order.
            for (int i = 0; i < titles.Length; i++)
                run.Add(titles[i], Day.AddHours(8 + i), Day.AddHours(9 + i), (i == 0) ? "Alpha body" : null, (i == 2) ? "Private" : "Work");
            return run.Start();
        }

        static PictureBox Picture(SchedularForm form)
        {
            // Single throws unless the form has exactly one Panel holding exactly one PictureBox,
            // so a change of layout fails here first.
            return form.Controls.OfType<Panel>().Single().Controls.OfType<PictureBox>().Single();
        }

        /// <summary>
        /// The centre of a bar row of the day's month cell, in the picture's coordinates.
        /// </summary>
        static Point Row(DateTime day, int row)
        {
            // i counts days from the grid's first Sunday: i % 7 is the column and i / 7 the week,
            // and each week's 677-pixel share is split into six bar rows of line pixels.
            int i = (day - Sunday).Days;
            double width = 800 / 7.0, height = (700 - 23) / 6.0;
            int line = (int)(height / 6);
            // Tracing Day: i = 8, width = 114.29, height = 112.83 and line = 18. X = (int)(1.6 ×
            // 114.29) + 10 = 192; row 0 gives Y = (int)(112.83 + 23 + 27) + 10 = 172, and row 1
            // gives 190. The +10 on each axis turns drawing coordinates into the picture's, and
            // Bottoms removes it again.
            return new Point((int)((i % 7 + 0.6) * width) + 10, (int)((i / 7) * height + 23 + (row + 1.5) * line) + 10);
        }

        static void Mouse(Control control, string handler, MouseButtons button, Point pt)
        {
            // Calls the control's protected handler by reflection, so it reacts as if to a real
            // event. Clicks is always 1 and Delta is always 0.
            typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(control, new object[] { new MouseEventArgs(button, 1, pt.X, pt.Y, 0) });
        }

        static void Click(PictureBox picture, MouseButtons button, Point pt, int times)
        {
            // The real cursor is moved onto the point first, so code that reads the screen
            // position finds it there; 100 ms of pumping lets the move settle.
            Cursor.Position = picture.PointToScreen(pt);
            HostRun.Pump(100);
            // Each event says one click, so a double click can only come from the control seeing
            // two down/up pairs sent back to back.
            for (int i = 0; i < times; i++)
            {
                Mouse(picture, "OnMouseDown", button, pt);
                Mouse(picture, "OnMouseUp", button, pt);
            }
            // Pumping for longer than the system's double-click time lets anything that waits to
            // rule out a second click finish before the caller checks; the extra 500 ms is margin.
            HostRun.Pump(SystemInformation.DoubleClickTime + 500);
        }

        /// <summary>
        /// The colour near the bottom of each bar row of the day, as the month view draws it.
        /// </summary>
        static Func<int, Color> Bottoms(SchedularForm form)
        {
            // The month view is drawn afresh into an 800 by 700 bitmap, the size Row assumes, so
            // each call is a snapshot of that moment. The returned function reads Row's point
            // without the 10-pixel offset and 6 pixels lower, for example (182, 168) for row 0.
            Bitmap bmp = new Bitmap(800, 700);
            using (Graphics g = Graphics.FromImage(bmp))
                form.DrawMonthSchedular(false, g, 800, 700);
            return row => bmp.GetPixel(Row(Day, row).X - 10, Row(Day, row).Y - 10 + 6);
        }

        /// <summary>
        /// Right-clicks the picture and gives the context menu that opens.
        /// </summary>
        static ContextMenuStrip Menu(PictureBox picture, Point pt)
        {
            // The recording renderer is installed globally once and reused, so its list keeps
            // every strip painted since then. Last picks the menu that this right click opened,
            // and it throws if no context menu was painted while Click pumped.
            Painted painted = ToolStripManager.Renderer as Painted ?? new Painted();
            ToolStripManager.Renderer = painted;
            Click(picture, MouseButtons.Right, pt, 1);
            return painted.Strips.OfType<ContextMenuStrip>().Last();
        }

        static ToolStripItem Item(ToolStripItemCollection items, string text)
        {
            // Single throws when no item, or more than one, has the text, so a missing or doubled
            // menu entry fails here.
            return items.Cast<ToolStripItem>().Single(i => i.Text == text);
        }

        static List<string> Cards(HostRun run)
        {
            // With wholeTree true, the host's EnumTarget walks the whole tree and ignores node, so
            // null is passed. The lines of all database forms are joined in tree order.
            return run.Main.EnumTarget<DatabaseForm>(null, true).SelectMany(f => f.Cards.Items.Cast<string>()).ToList();
        }

        [Fact]
        public void ClickOnEntryWithBodyShowsItsDatesAndText()
        {
            using (HostRun run = new HostRun())
                HostRun.Ui(delegate
                {
                    PictureBox picture = Picture(Start(run));
                    // B, in row 1, has no body, and the unchanged count of open forms shows that
                    // clicking it opened nothing.
                    int forms = Application.OpenForms.Count;
                    Click(picture, MouseButtons.Left, Row(Day, 1), 1);
                    Assert.Equal(forms, Application.OpenForms.Count);
                    Click(picture, MouseButtons.Left, Row(Day, 0), 1);
                    // The popup is found as the single borderless open form, so this also fails if
                    // it did not open or opened twice.
                    Form popup = Application.OpenForms.Cast<Form>().Single(f => f.FormBorderStyle == FormBorderStyle.None);
                    // The expected text is A's start and end in the long "F" format, then a blank
                    // line, then the body.
                    Assert.Equal(Day.AddHours(8).ToString("F") + " - " + Day.AddHours(9).ToString("F") + Environment.NewLine + Environment.NewLine + "Alpha body",
                        popup.Controls[0].Text);
                    popup.Close();
                });
        }

        [Fact]
        public void DoubleClickGivesTheCardToTheOpenDatabaseForm()
        {
            using (HostRun run = new HostRun())
                HostRun.Ui(delegate
                {
                    SchedularForm form = Start(run);
                    // The double clicks go to A and then to B. Afterwards exactly one database
                    // form may exist, and it must hold both cards.
                    Click(Picture(form), MouseButtons.Left, Row(Day, 0), 2);
                    Click(Picture(form), MouseButtons.Left, Row(Day, 1), 2);
                    DatabaseForm db = run.Main.EnumTarget<DatabaseForm>(null, true).Single();
                    // The database form's tree node must be a sibling of the schedule form's node.
                    Assert.Same(form.ProjectNode.Parent, db.ProjectNode.Parent);
                    // The first three characters are the ID, colon and space of DatabaseForm's
                    // line format; this holds while IDs have one digit.
                    Assert.Equal(new[] { "1: ", "2: " }, db.Cards.Items.Cast<string>().Select(s => s.Substring(0, 3)));
                });
        }

        [Fact]
        public void RightClickRecoloursTheCategoryAndTransfersTheCard()
        {
            using (HostRun run = new HostRun())
                HostRun.Ui(delegate
                {
                    SchedularForm form = Start(run);
                    PictureBox picture = Picture(form);
                    // Row 1 is B, which is in Work like A in row 0; C in row 2 is Private.
                    ContextMenuStrip menu = Menu(picture, Row(Day, 1));
                    ToolStripMenuItem colour = (ToolStripMenuItem)menu.Items[0];
                    // The colour item's first drop-down entry is a ToolStripControlHost wrapping
                    // the selector.
                    ColorSelectorControl selector = (ColorSelectorControl)((ToolStripControlHost)colour.DropDownItems[0]).Control;
                    Func<int, Color> before = Bottoms(form);
                    // In ColorSelectorControl, (5, 5) lies in the first 20-pixel swatch, so the
                    // choice is Color.Red and ItemSelected fires. The handler is called directly,
                    // without opening the drop-down.
                    Mouse(selector, "OnMouseUp", MouseButtons.Left, new Point(5, 5));
                    // This is a second snapshot taken after the choice. The check that follows
                    // accepts row 0 if its colour differs from the chosen one by less than 60,
                    // summed over R, G and B.
                    Func<int, Color> after = Bottoms(form);
                    // The bars of the category (rows 0 and 1) take the colour, the other one's (row 2) not.
                    Assert.True(Math.Abs(after(0).R - selector.SelectedColor.R) + Math.Abs(after(0).G - selector.SelectedColor.G) +
                        Math.Abs(after(0).B - selector.SelectedColor.B) < 60);
                    Assert.NotEqual(before(0), after(0));
                    Assert.Equal(after(0), after(1));
                    Assert.Equal(before(2), after(2));

                    // The item's text is str_Transfer filled in with the database plug-in's name.
                    ToolStripMenuItem transfer = (ToolStripMenuItem)Item(menu.Items, "Transfer to Database");
                    // New makes a database form for B's card, and pumping lets the resulting
                    // messages run before A's menu is opened.
                    Item(transfer.DropDownItems, "New").PerformClick();
                    HostRun.Pump();
                    // Row 0 is A, and A's own menu is opened, so this transfer sends A's card.
                    transfer = (ToolStripMenuItem)Item(Menu(picture, Row(Day, 0)).Items, "Transfer to Database");
                    transfer.ShowDropDown();
                    // The form's title ends in DatabaseForm's static counter, which goes on
                    // counting across every form and test in the process, so the entry's name is
                    // read from the title rather than written as a fixed number.
                    Item(transfer.DropDownItems, "Database " + run.Main.EnumTarget<DatabaseForm>(null, true).Single().Text.Split(' ')[1]).PerformClick();
                    // B's card went into the new form first and A's was then added to that same
                    // form, so "2: " comes before "1: ".
                    Assert.Equal(new[] { "2: ", "1: " }, Cards(run).Select(s => s.Substring(0, 3)));
                });
        }

        [Fact]
        public void RightClickOnOtherListsHiddenEntriesThatTransfer()
        {
            using (HostRun run = new HostRun())
                HostRun.Ui(delegate
                {
                    // Row 4 lies below the bars of rows 0 to 3; its menu lists the three hidden
                    // entries by title.
                    ContextMenuStrip menu = Menu(Picture(Start(run)), Row(Day, 4));
                    Assert.Equal(new[] { "E", "F", "G" }, menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
                    // Items[1] is F, and its first sub-entry is the transfer submenu. F is the
                    // sixth entry added, so the single card it sends begins "6: ".
                    ToolStripMenuItem transfer = (ToolStripMenuItem)((ToolStripMenuItem)menu.Items[1]).DropDownItems[0];
                    Item(transfer.DropDownItems, "New").PerformClick();
                    HostRun.Pump();
                    Assert.Equal("6: ", Cards(run).Single().Substring(0, 3));
                });
        }

        [Fact]
        public void LeftDragOnEmptySpacePansTheView()
        {
            using (HostRun run = new HostRun())
                HostRun.Ui(delegate
                {
                    PictureBox picture = Picture(Start(run));
                    Panel panel = (Panel)picture.Parent;
                    // Day + 1 is the Tuesday, which has no entries, so a press on its row 0 lands
                    // on empty space rather than on a bar.
                    Point empty = Row(Day.AddDays(1), 0);
                    Mouse(picture, "OnMouseDown", MouseButtons.Left, empty);
                    Mouse(picture, "OnMouseMove", MouseButtons.Left, new Point(empty.X - 60, empty.Y - 40));
                    Mouse(picture, "OnMouseUp", MouseButtons.Left, new Point(empty.X - 60, empty.Y - 40));
                    // Dragging 60 pixels left and 40 up scrolls the content by (60, 40). WinForms
                    // reports AutoScrollPosition with negated coordinates, hence (-60, -40).
                    Assert.Equal(new Point(-60, -40), panel.AutoScrollPosition);
                });
        }
    }
}
