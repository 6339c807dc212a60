/*
 * Plain data holders: a schedule entry, cells that group entries under a date, and three view
 * kinds.
 */
using System;
using System.Collections.Generic;

namespace EvreMex.Plugin.Schedular
{
    public class ScheduleData
    {
        public int id;
        public string title;
        public int category;
        public DateTime date1;
        public DateTime date2 = DateTime.MinValue;
    }
    public class MonthCellData
    {
        public DateTime date;
        /// <summary>
        /// Always five slots, each null until assigned; the array never grows.
        /// </summary>
        public ScheduleData[] regular = new ScheduleData[5];
        public List<ScheduleData> extradata = new List<ScheduleData>();
    }
    public class DayCellData
    {
        public DateTime date;
        public List<ScheduleData> list;
        public DayCellData(DateTime date)
        {
            this.date = date;
            // Starts empty, so entries can be added at once without a null check.
            list = new List<ScheduleData>(); 
        }
    }
    public enum ScheduleType
    {
        /// <summary>
        /// Explicit values fix the numeric form, so casting 2 gives Month.
        /// </summary>
        Day = 0,
        Week = 1,
        Month = 2
    }
}
