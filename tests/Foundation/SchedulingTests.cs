/*
 * Adds a schedule that lists no days and one that runs every day, moves the daily one's next start
 * to three seconds ahead, and waits up to 15 s for TimeElapsed, then checks that the scheduler
 * reports that schedule and its object.
 */
using System;
using System.Threading;
using JaldaRel.Scheduling;
using Xunit;

namespace DraraNia.Tests.Foundation
{
	public class SchedulingTests
	{
		[Fact]
		public void SchedulerFiresTheScheduleWhenItComesDue()
		{
			var scheduler = new FTScheduler();
			var fired = new ManualResetEventSlim();
			scheduler.TimeElapsed += (s, e) => fired.Set();
			scheduler.AddSchedule("days=,", "no days");
			FTSchedule schedule = scheduler.AddSchedule("days=*;start=00:00 end=23:59:59 period=15", "item");
			schedule.NextStartTime = DateTime.Now.AddSeconds(3);
			scheduler.Start();
			try
			{
				Assert.True(fired.Wait(TimeSpan.FromSeconds(15)));
				Assert.Same(schedule, scheduler.CurrentSchedule);
				Assert.Equal("item", scheduler.ScheduledObject);
			}
			finally
			{
				// Stopped in finally so the scheduler doesn't keep firing after the test.
				scheduler.Stop();
			}
		}
	}
}
