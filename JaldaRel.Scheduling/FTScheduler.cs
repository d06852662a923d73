/*
 * Runs one one-shot timer. On each tick it picks the schedule whose weekday and daily window
 * contain the tick time and whose next due time is earliest. It then raises TimeElapsed, or
 * re-arms the timer for the wait until that due time. AddSchedule parses a settings string into an
 * FTSchedule and registers it, and SetNextStartTime moves a schedule's due time forward. When
 * TimeElapsed is raised the timer stays stopped, and ticking resumes only when Start is called
 * again.
 */
using System;
using System.Collections.Generic;
using System.Timers;

namespace JaldaRel.Scheduling
{
    public class FTScheduler
    {
        /// <summary>
        /// AutoReset is false, so every tick leaves the timer stopped until Timer_Elapsed or Start
        /// arms it again.
        /// </summary>
        private Timer timer;
        public event EventHandler<ElapsedEventArgs> TimeElapsed;
        private FTSchedule currentSchedule = null;
        private List<FTSchedule> schedules = null;

        public FTSchedule CurrentSchedule { get { return currentSchedule; } }
        /// <summary>
        /// Created on first use; the list itself is also the lock object for AddSchedule and
        /// Timer_Elapsed.
        /// </summary>
        public List<FTSchedule> Schedules { get { if (schedules == null) { schedules = new List<FTSchedule>(); } return schedules; } }
        /// <summary>
        /// Null when the last tick found no schedule inside its window.
        /// </summary>
        public object ScheduledObject { get { if (currentSchedule == null) { return null; } return currentSchedule.ScheduledObject; } }

        public FTScheduler()
        {
            timer = new Timer();
            timer.AutoReset = false;
            timer.Enabled = false;
            timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
        }
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            timer.Stop();
            DateTime dt = e.SignalTime;
            DayOfWeek dw = dt.DayOfWeek;
            DateTime tmpNextStart = DateTime.MaxValue;
            FTSchedule currSchedule = null;
            lock (Schedules)
            {
                foreach (FTSchedule sch in Schedules)
                {
                    // Only TimeOfDay is compared, so the dates inside StartTime and EndTime are
                    // ignored, and the end is exclusive: end=23:59 leaves the last minute
                    // uncovered. The strict < keeps the earlier list entry when two due times tie.
                    if (sch.Days.Contains(dw) && sch.StartTime.TimeOfDay <= dt.TimeOfDay && dt.TimeOfDay < sch.EndTime.TimeOfDay
                        && sch.NextStartTime < tmpNextStart)
                    {
                        tmpNextStart = sch.NextStartTime;
                        currSchedule = sch;
                    }
                }
            }
            // No schedule is active now, so clear the current one and check again in one minute.
            if (currSchedule == null)
            {
                currentSchedule = null;
                timer.Interval = 1000 * 60;
                timer.Start();
                return;
            }
            currentSchedule = currSchedule;
            // The schedule is due or overdue, so raise the event without re-arming; the timer runs
            // again only after Start.
            if (tmpNextStart <= dt)
            {
                if (TimeElapsed != null)
                {
                    TimeElapsed(this, e);
                }
            }
            else
            {
                // Example: tick at 10:00:00 and due at 10:15:00 gives 900000 ms, so the next tick
                // lands on the due time and this method re-checks.
                double interval = tmpNextStart.Subtract(dt).TotalMilliseconds;
                // Timer.Interval must be positive and at most Int32.MaxValue ms, so an
                // out-of-range wait falls back to one minute.
                if (interval <= 0 || interval >= Int32.MaxValue)
                {
                    timer.Interval = 1000 * 60;
                }
                else
                {
                    timer.Interval = interval;
                }
                timer.Start();
            }
        }
        /// <summary>
        /// A schedule that is not yet Executed, whose days exclude dt's weekday, or whose window
        /// does not contain dt, falls back to StartTime. Otherwise the next due time is dt plus
        /// Period minutes. A null schedule is ignored.
        /// </summary>
        public void SetNextStartTime(FTSchedule schedule, DateTime dt)
        {
            if (schedule == null)
            {
                return;
            }
            if (!schedule.Executed)
            {
                schedule.NextStartTime = schedule.StartTime;
                return;
            }
            if (!schedule.Days.Contains(dt.DayOfWeek))
            {
                schedule.NextStartTime = schedule.StartTime;
                return;
            }
            if (schedule.StartTime.TimeOfDay <= dt.TimeOfDay && dt.TimeOfDay < schedule.EndTime.TimeOfDay)
            {
                // Example: Period 15 and dt 09:10 give 09:25 on the same date.
                schedule.NextStartTime = dt.AddMinutes(schedule.Period);
            }
            else
            {
                schedule.NextStartTime = schedule.StartTime;
            }
        }
        /// <summary>
        /// Does nothing while the timer runs; otherwise the first tick comes after one second.
        /// </summary>
        public void Start()
        {
            if (timer.Enabled)
            {
                return;
            }
            timer.Interval = 1000;
            timer.Start();
        }
        public void Start(int interval)
        {
            if (timer.Enabled)
            {
                return;
            }
            // interval is in minutes, so 5 gives 300000 ms before the first tick.
            timer.Interval = interval * 60 * 1000;
            timer.Start();
        }
        public void Stop()
        {
            timer.Stop();
        }

        /// <summary>
        /// Accepts text such as days=Monday,Friday;start=08:00;end=17:00;period=30. Returns null,
        /// adding nothing, for a null or empty string or when any step throws.
        /// </summary>
        public FTSchedule AddSchedule(string scheduleString, object scheduleObject)
        {
            if (String.IsNullOrEmpty(scheduleString))
            {
                return null;
            }
            try
            {
                Dictionary<String, String> attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                FTSchedule sch = new FTSchedule();
                sch.ScheduledObject = scheduleObject;
                // Pairs split on semicolons and spaces, so in "days=Monday, Friday" the token
                // "Friday" has no '=' and is dropped.
                string[] settings = scheduleString.Split(new char[] { ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (settings==null && settings.Length==0)
                {
                    attrs.Add("days", "*");
                    attrs.Add("start", "00:00");
                    attrs.Add("end", "23:59");
                    attrs.Add("period", "15");
                }
                foreach (string s in settings)
                {
                    string[] nameValue = s.Split(new char[] { '=', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Tokens that are not exactly name=value are skipped. Names compare
                    // case-insensitively, and a repeated name makes Add throw, so the call returns
                    // null.
                    if (nameValue != null && nameValue.Length == 2)
                    {
                        attrs.Add(nameValue[0], nameValue[1]);
                    }
                }
                // Missing settings default to every day, from 00:00 to 23:59, every 15 minutes.
                if (!attrs.ContainsKey("days"))
                {
                    attrs.Add("days", "*");
                }
                if (!attrs.ContainsKey("start"))
                {
                    attrs.Add("start", "00:00");
                }
                if (!attrs.ContainsKey("end"))
                {
                    attrs.Add("end", "23:59");
                }
                if (!attrs.ContainsKey("period"))
                {
                    attrs.Add("period", "15");
                }
                foreach (string key in attrs.Keys)
                {
                    string value = attrs[key];
                    switch (key.ToLower())
                    {
                        case "days":
                            string[] dayNames = value.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (dayNames!=null && dayNames.Length>0)
                            {
                                sch.Days = new List<DayOfWeek>();
                                // "*" alone selects all seven days. Otherwise each name goes to
                                // Enum.Parse with exact case, and an unknown name throws.
                                if (dayNames.Length==1 && dayNames[0]=="*")
                                {
                                    sch.Days.AddRange((DayOfWeek[])Enum.GetValues(typeof(DayOfWeek)));
                                }
                                else
                                {
                                    foreach (string s in dayNames)
                                    {
                                        DayOfWeek dw = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), s);
                                        sch.Days.Add(dw);
                                    }
                                }
                            }
                            break;
                        case "start":
                            // A bare time parses to that time on the current date, and
                            // SetNextStartTime copies this full value into NextStartTime.
                            sch.StartTime = DateTime.Parse(value);
                            break;
                        case "end":
                            sch.EndTime = DateTime.Parse(value);
                            break;
                        case "period":
                            sch.Period = int.Parse(value);
                            break;
                        default:
                            break;
                    }
                }
                // A new schedule has Executed false, so its next due time becomes StartTime.
                SetNextStartTime(sch, DateTime.Now);
                lock (Schedules) Schedules.Add(sch);
                return sch;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
