/*
 * Holds one schedule's settings: the weekdays it runs on, a daily window from StartTime up to
 * EndTime, a repeat period and the next due time, plus an arbitrary object that the scheduler
 * hands back when this schedule is chosen.
 */
using System;
using System.Collections.Generic;

namespace JaldaRel.Scheduling
{
    public class FTSchedule
    {
        private bool executed = false;
        private List<DayOfWeek> days = new List<DayOfWeek>();
        private DateTime startTime = DateTime.MinValue;
        private DateTime endTime;
        private int period;
        private DateTime nextStartTime = DateTime.MinValue;
        private object scheduledObject = null;

        public bool Executed { get { return executed; } set { executed = value; } }
        public List<DayOfWeek> Days { get { return days; } set { days = value; } }
        public DateTime StartTime { get { return startTime; } set { startTime = value; } }
        public DateTime EndTime { get { return endTime; } set { endTime = value; } }
        /// <summary>
        /// Period is in minutes; SetNextStartTime adds it to the time passed in.
        /// </summary>
        public int Period { get { return period; } set { period = value; } }
        public DateTime NextStartTime { get { return nextStartTime; } set { nextStartTime = value; } }
        public object ScheduledObject { get { return scheduledObject; } set { scheduledObject = value; } }
    }
}
