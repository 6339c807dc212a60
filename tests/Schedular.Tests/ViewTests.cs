/*
 * Tests that drive the schedule plugin through a HostRun harness inside HostRun.Ui. Each test
 * makes a HostRun, may add entries with start and end times, and starts the form. It then checks
 * the form's month, week and day data, its title, its toolbar state and the host's menus. Drawing
 * tests render a view into a white bitmap of fixed size and probe pixels at positions worked out
 * from the layout: a 23-pixel header, then rows or hours split evenly. Today and First are read at
 * run time, so every expected date is derived from them rather than fixed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EvreMex.Plugin;
using EvreMex.Plugin.Schedular;
using Xunit;

namespace SchedularTests
{
    public class ViewTests
    {
        static readonly DateTime Today = DateTime.Today;
        /// <summary>
        /// First is the first day of the current month, which anchors the month grid and the busy
        /// and Trip dates below.
        /// </summary>
        static readonly DateTime First = new DateTime(Today.Year, Today.Month, 1);

        /// <summary>
        /// Coordinates are truncated to int, and a pixel counts as painted if any channel drops
        /// below 250, so near-white pixels are ignored; for example (255,255,251) is blank and
        /// (255,255,249) is painted.
        /// </summary>
        static bool Painted(Bitmap bmp, double x, double y)
        {
            Color c = bmp.GetPixel((int)x, (int)y);
            return c.R < 250 || c.G < 250 || c.B < 250;
        }

        /// <summary>
        /// The month view as the form draws it on screen, 800 by 700.
        /// </summary>
        static Bitmap Month(SchedularForm form)
        {
            // The 800 by 700 size is what the layout arithmetic in the month tests assumes: 800/7
            // per column and (700-23)/6 per week row.
            Bitmap bmp = new Bitmap(800, 700);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // A new 32-bit bitmap starts as transparent black, which Painted would read as
                // painted everywhere, so it is cleared to white first.
                g.Clear(Color.White);
                form.DrawMonthSchedular(false, g, 800, 700);
            }
            return bmp;
        }

        [Fact]
        public void HostFindsPluginWithNameAndIconAndHandsItTheUtility()
        {
            using (HostRun run = new HostRun())
                HostRun.Ui(delegate
                {
                    run.Start();
                    // Single() fails unless the host enumerates exactly one plugin of this type.
                    IVVCardFormPlugin plugin = run.Main.EnumPlugins<IVVCardFormPlugin>().OfType<EvreMex.Plugin.Schedular.Schedular>().Single();
                    Assert.Equal("行程", plugin.PluginName);
                    Assert.Same(run.Main, EvreMex.Plugin.Schedular.Schedular.util);
                    // The host's second top-level menu must carry an item with the plugin's name
                    // and a non-null image.
                    ToolStripMenuItem newMenu = (ToolStripMenuItem)run.Main.MainMenuStrip.Items[1];
                    Assert.Contains(newMenu.DropDownItems.Cast<ToolStripItem>(), i => i.Text == "行程" && i.Image != null);
                });
        }

        [Fact]
        public void OpensOnTheMonthOfToday()
        {
            using (HostRun run = new HostRun())
            {
                run.Add("A", Today.AddHours(9), Today.AddHours(10));
                // An entry with a null end time must still appear in its day cell, after A because
                // it starts later (20:00 against 09:00).
                run.Add("Open", Today.AddHours(20), null);
                HostRun.Ui(delegate
                {
                    SchedularForm form = run.Start();
                    // The "Y" format gives the culture's year-month pattern, so the title names
                    // the month that contains today.
                    Assert.Equal(Today.ToString("Y"), form.DateTitle);
                    Assert.Equal(new[] { "A", "Open" }, form.MonthData.Single(c => c.date == Today).regular.Take(2).Select(d => d.title));
                });
            }
        }

        [Fact]
        public void WithoutDateColumnShowsInformationAndNoWindow()
        {
            using (HostRun run = new HostRun())
                HostRun.Ui(delegate
                {
                    string caption = null;
                    // The modal handler records the box's caption and closes it, so the test can
                    // read the caption after Start returns.
                    HostRun.OnModal(delegate(Form box) { caption = box.Text; box.Close(); });
                    Assert.Null(run.Start(DBAttrType.Date, DBAttrType.EndDate));
                    Assert.Equal("Information", caption);
                    Assert.Empty(run.Main.MdiChildren);
                    Assert.Empty(run.Main.EnumTarget<IVVForm>(null, true));
                });
        }

        [Fact]
        public void MonthShowsBarsOverDayCellsAndMoreThanFiveInOther()
        {
            using (HostRun run = new HostRun())
            {
                // busy is the 20th of this month; the seven entries run one hour each, from 08:00
                // to 15:00.
                DateTime busy = First.AddDays(19);
                for (int i = 0; i < 7; i++)
                    run.Add("E" + i, busy.AddHours(8 + i), busy.AddHours(9 + i));
                // Trip runs from the 11th at 00:00 to the 13th at 12:00, so it touches three day
                // cells.
                run.Add("Trip", First.AddDays(10), First.AddDays(12).AddHours(12));
                DateTime eve = new DateTime(Today.Year, 12, 30);
                // NewYear runs from 30 December to 2 January at midnight, across the year
                // boundary.
                run.Add("NewYear", eve, eve.AddDays(3));
                HostRun.Ui(delegate
                {
                    SchedularForm form = run.Start();
                    MonthCellData cell = form.MonthData.Single(c => c.date == busy);
                    // The four earliest entries fill regular[0] to regular[3], slot 4 stays null,
                    // and the remaining three go to extradata.
                    Assert.Equal(new[] { "E0", "E1", "E2", "E3" }, cell.regular.Take(4).Select(d => d.title));
                    Assert.Null(cell.regular[4]);
                    Assert.Equal(new[] { "E4", "E5", "E6" }, cell.extradata.Select(d => d.title));

                    // start is the cell's index in the grid: start % 7 is its column and start / 7
                    // is its week row.
                    int start = Array.FindIndex(form.MonthData, c => c.date == First.AddDays(10));
                    Assert.All(form.MonthData.Skip(start).Take(3), c => Assert.Equal("Trip", c.regular[0].title));
                    Bitmap bmp = Month(form);
                    // Row 0 of a cell lies one sixth of a week row below the day number.
                    double barwidth = 800 / 7.0, barheight = (700 - 23) / 6.0, line = (int)(barheight / 6);
                    Assert.True(Painted(bmp, (start % 7 + 0.5) * barwidth, (start / 7) * barheight + 23 + line * 1.5));
                    // A probe half a line lower, in the second bar row, must be blank because Trip
                    // is the only entry on those days.
                    Assert.False(Painted(bmp, (start % 7 + 0.5) * barwidth, (start / 7) * barheight + 23 + line * 2.5));
                    // An entry over the new year stands in December and in January.
                    form.MainToolStrip.Items.OfType<ToolStripDate>().Single().Value = eve;
                    HostRun.Pump();
                    Assert.Equal("NewYear", form.MonthData.Single(c => c.date == eve).regular[0].title);
                    // Moving one month forward gives January of next year, where the 1 January
                    // cell must still show NewYear in row 0.
                    HostRun.Click(form, "tsBtnNext");
                    Assert.Equal("NewYear", form.MonthData.Single(c => c.date == eve.AddDays(2)).regular[0].title);
                });
            }
        }

        [Fact]
        public void MonthDayNumbersAfterAnOtherCellStayInsideTheirCells()
        {
            using (HostRun run = new HostRun())
            {
                DateTime busy = First.AddDays(19);
                for (int i = 0; i < 6; i++)
                    run.Add("E" + i, busy.AddHours(8 + i), busy.AddHours(9 + i));
                HostRun.Ui(delegate
                {
                    SchedularForm form = run.Start();
                    Bitmap bmp = Month(form);
                    // The day numbers of the next week row stand right of each cell's left line.
                    int week = Array.FindIndex(form.MonthData, c => c.date == busy) / 7 + 1;
                    double barwidth = 800 / 7.0, barheight = (700 - 23) / 6.0;
                    // For each inner column line idx*barwidth, pixels 2 to 6 left of it and from 2
                    // pixels to one line below the row top must be blank; for idx = 1 that is x
                    // from 108 to 112.
                    for (int idx = 1; idx < 7; idx++)
                        for (int x = -6; x < -1; x++)
                            for (int y = 2; y < (int)(barheight / 6); y++)
                                Assert.False(Painted(bmp, (int)(idx * barwidth) + x, week * barheight + 23 + y));
                });
            }
        }

        [Fact]
        public void WeekShowsSevenDaysFromSundayWithBarsAtTheirHours()
        {
            using (HostRun run = new HostRun())
            {
                run.Add("A", Today.AddHours(9), Today.AddHours(10));
                // DayOfWeek counts Sunday as 0, so this is the Sunday that starts today's week;
                // Night runs from 22:00 to 02:00 on Monday.
                DateTime sunday = Today.AddDays(-(int)Today.DayOfWeek);
                run.Add("Night", sunday.AddHours(22), sunday.AddHours(26));
                HostRun.Ui(delegate
                {
                    SchedularForm form = run.Start();
                    HostRun.Click(form, "tsBtnWeek");
                    Assert.Equal(7, form.WeekData.Length);
                    Assert.Equal(Today.AddDays(-(int)Today.DayOfWeek), form.WeekData[0].date.Date);
                    int day = (int)Today.DayOfWeek;
                    // The filter drops Night, which also sits in this column when today is Sunday.
                    Assert.Equal("A", form.WeekData[day].list.Single(d => d.title != "Night").title);
                    Bitmap bmp = new Bitmap(600, 700);
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.White);
                        form.DrawWeekSchedular(false, g, 600, 700);
                    }
                    // The time column is 600/14, about 42.86 px wide, and each day gets
                    // (600-42.86)/7, about 79.59 px; hour is 677/24, about 28.21, so 09:30 lies
                    // near y = 291.
                    double x = 600 / 14.0 + (day + 0.5) * (600 - 600 / 14.0) / 7, hour = (700 - 23) / 24.0;
                    Assert.True(Painted(bmp, x, 23 + 9.5 * hour));
                    Assert.False(Painted(bmp, x, 23 + 10.5 * hour));
                    // The 10:00 label stands on one line: below it, up to the 11:00 label, the left column is blank.
                    for (int lx = 5; lx < 38; lx++)
                        for (double ly = 23 + 10.3 * hour; ly < 23 + 10.7 * hour; ly++)
                            Assert.False(Painted(bmp, lx, ly));
                    // An entry over midnight ends on Monday at its end time.
                    x = 600 / 14.0 + 1.5 * (600 - 600 / 14.0) / 7;
                    // Column 1 is Monday: painted at 01:30 and blank at 03:00 because Night ends
                    // at 02:00.
                    Assert.True(Painted(bmp, x, 23 + 1.5 * hour));
                    Assert.False(Painted(bmp, x, 23 + 3 * hour));
                });
            }
        }

        [Fact]
        public void DayShowsOneRowAnEntryAndLeavesOutZeroLength()
        {
            using (HostRun run = new HostRun())
            {
                run.Add("A", Today.AddHours(9), Today.AddHours(10));
                run.Add("Zero", Today.AddHours(10), Today.AddHours(10));
                HostRun.Ui(delegate
                {
                    SchedularForm form = run.Start();
                    HostRun.Click(form, "tsBtnDay");
                    // Single() shows that the zero-length entry is left out of DayData.list.
                    Assert.Equal("A", form.DayData.list.Single().title);
                    Bitmap bmp = new Bitmap(800, 40);
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.White);
                        form.DrawDaySchedular(false, g, 800, 40, 0, 1);
                    }
                    // The probes assume a 100-px label column followed by 700 px for 24 hours,
                    // about 29.17 px each, so 09:30 falls at about x = 377.
                    double hour = 700 / 24.0;
                    Assert.True(Painted(bmp, 100 + 9.5 * hour, 30));
                    Assert.False(Painted(bmp, 100 + 10.5 * hour, 30));
                });
            }
        }

        [Fact]
        public void ToolbarButtonsSwitchViewsOneCheckedAtATime()
        {
            using (HostRun run = new HostRun())
                HostRun.Ui(delegate
                {
                    SchedularForm form = run.Start();
                    string[] buttons = { "tsBtnDay", "tsBtnWeek", "tsBtnMonth" };
                    ScheduleType[] types = { ScheduleType.Day, ScheduleType.Week, ScheduleType.Month };
                    // Each click must set ScheduleType and leave only that one button checked.
                    for (int i = 0; i < 3; i++)
                    {
                        HostRun.Click(form, buttons[i]);
                        Assert.Equal(types[i], form.ScheduleType);
                        Assert.Equal(new[] { buttons[i] }, buttons.Where(b => ((ToolStripButton)form.MainToolStrip.Items[b]).Checked));
                    }
                    // Clicking the view that is already shown keeps its button checked rather than
                    // toggling it off.
                    HostRun.Click(form, "tsBtnMonth");
                    Assert.True(((ToolStripButton)form.MainToolStrip.Items["tsBtnMonth"]).Checked);
                    // A view shown again after a move shows the new date, not the one it had.
                    HostRun.Click(form, "tsBtnNext");
                    HostRun.Click(form, "tsBtnWeek");
                    DateTime next = Today.AddMonths(1);
                    // Next in the month view moves one month, so the week view opens on the Sunday
                    // of the week that holds today plus one month.
                    Assert.Equal(next.AddDays(-(int)next.DayOfWeek), form.WeekData[0].date.Date);
                });
        }

        [Fact]
        public void PrevNextAndDatePickerMoveAndLabelAndNodeFollow()
        {
            using (HostRun run = new HostRun())
                HostRun.Ui(delegate
                {
                    SchedularForm form = run.Start();
                    HostRun.Click(form, "tsBtnNext");
                    Assert.Equal(Today.AddMonths(1).ToString("Y"), form.DateTitle);
                    // The project node's text is the plugin name followed by the current title in
                    // brackets.
                    Assert.Equal("行程[" + form.DateTitle + "]", form.ProjectNode.Text);
                    HostRun.Click(form, "tsBtnPrev");
                    HostRun.Click(form, "tsBtnDay");
                    HostRun.Click(form, "tsBtnPrev");
                    // After Prev returns to this month, the day view opens on today, and Prev
                    // moves one day to yesterday, shown in the long "D" format.
                    Assert.Equal(Today.AddDays(-1).ToString("D"), form.DateTitle);
                    HostRun.Click(form, "tsBtnWeek");
                    HostRun.Click(form, "tsBtnNext");
                    // The week view opens on yesterday's week, and Next moves to the following
                    // one; for a Wednesday today, Today+6 is a Tuesday, so the Sunday is Today+4.
                    DateTime sunday = Today.AddDays(6 - (int)Today.AddDays(6).DayOfWeek);
                    Assert.Equal(sunday.ToString("d") + " - " + sunday.AddDays(6).ToString("d"), form.DateTitle);
                    Assert.Equal(sunday, form.WeekData[0].date.Date);
                    form.MainToolStrip.Items.OfType<ToolStripDate>().Single().Value = Today.AddDays(30);
                    HostRun.Pump();
                    // other is the Sunday that starts the week holding today plus 30 days.
                    DateTime other = Today.AddDays(30 - (int)Today.AddDays(30).DayOfWeek);
                    Assert.Equal(other, form.WeekData[0].date.Date);
                    Assert.Equal("行程[" + form.DateTitle + "]", form.ProjectNode.Text);
                });
        }

        [Fact]
        public void HostMenusFollowTheActiveFormsEnableMenus()
        {
            using (HostRun run = new HostRun())
                HostRun.Ui(delegate
                {
                    SchedularForm form = run.Start();
                    // The first top-level menu holds items keyed Print and Save.
                    ToolStripMenuItem file = (ToolStripMenuItem)run.Main.MainMenuStrip.Items[0];
                    Assert.True(form.EnablePrint && form.EnableSave);
                    Assert.Equal(EnableType.Save | EnableType.Print, form.EnableMenus);
                    run.Main.UpdateMenus();
                    Assert.True(file.DropDownItems["Print"].Enabled && file.DropDownItems["Save"].Enabled);
                    ((ToolStripMenuItem)run.Main.MainMenuStrip.Items[1]).DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Database").PerformClick();
                    HostRun.Pump();
                    run.Main.UpdateMenus();
                    Assert.False(file.DropDownItems["Print"].Enabled || file.DropDownItems["Save"].Enabled);
                });
        }
    }
}
