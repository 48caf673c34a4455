/*
 * Checks ScheduleInfo.GetNextRun for each RecurrenceKind against fixed reference times, and checks
 * the text Describe builds from the English resources. All values are plain local DateTime values,
 * so each expected time can be worked out by hand from the reference moment.
 */
using System;
using CombinedPrintScheduler;
using CombinedPrintScheduler.Localization;
using Xunit;

namespace CombinedPrintScheduler.Tests
{
    public class ScheduleInfoTests
    {
        // 2024-03-12 is a Tuesday.
        private static readonly DateTime Tuesday0900 = new DateTime(2024, 3, 12, 9, 0, 0);

        [Fact]
        public void Once_ReturnsItsFirstRunWhateverTheTime()
        {
            // FirstRun lies before the reference time and is still returned unchanged, so a past
            // one-off run is not moved forward.
            var first = new DateTime(2024, 3, 1, 8, 0, 0);
            var info = new ScheduleInfo { Kind = RecurrenceKind.Once, FirstRun = first };

            Assert.Equal(first, info.GetNextRun(Tuesday0900));
        }

        [Fact]
        public void Daily_RunsTodayBeforeTheTimeAndRollsToTomorrowAfterIt()
        {
            var info = new ScheduleInfo { Kind = RecurrenceKind.Daily, TimeOfDay = new TimeSpan(10, 30, 0) };

            // From 09:00 the 10:30 slot today is still ahead; from 11:00 it has passed, so the
            // next run is 10:30 on the 13th.
            Assert.Equal(new DateTime(2024, 3, 12, 10, 30, 0), info.GetNextRun(Tuesday0900));
            Assert.Equal(new DateTime(2024, 3, 13, 10, 30, 0), info.GetNextRun(Tuesday0900.AddHours(2)));
            // The previous run itself gives the next day, not the same instant.
            Assert.Equal(new DateTime(2024, 3, 13, 10, 30, 0), info.GetNextRun(new DateTime(2024, 3, 12, 10, 30, 0)));
        }

        [Fact]
        public void Weekly_FindsTheWeekdayAndRollsAWeekWhenTodaysTimeHasPassed()
        {
            var friday = new ScheduleInfo { Kind = RecurrenceKind.Weekly, WeekDay = DayOfWeek.Friday, TimeOfDay = new TimeSpan(8, 0, 0) };
            var tuesday = new ScheduleInfo { Kind = RecurrenceKind.Weekly, WeekDay = DayOfWeek.Tuesday, TimeOfDay = new TimeSpan(8, 0, 0) };

            // Friday is three days after Tuesday 12 March, which gives 15 March at 08:00.
            Assert.Equal(new DateTime(2024, 3, 15, 8, 0, 0), friday.GetNextRun(Tuesday0900));
            // On the matching weekday after 08:00 the run moves a full week to 19 March; from
            // 07:00 the same day, today's 08:00 is still ahead.
            Assert.Equal(new DateTime(2024, 3, 19, 8, 0, 0), tuesday.GetNextRun(Tuesday0900));
            Assert.Equal(new DateTime(2024, 3, 12, 8, 0, 0), tuesday.GetNextRun(Tuesday0900.AddHours(-2)));
        }

        [Fact]
        public void Hourly_CountsTheIntervalFromTheGivenTime()
        {
            var info = new ScheduleInfo { Kind = RecurrenceKind.Hourly, IntervalHours = 3 };

            // The interval is added to the given time with no rounding, so 09:17 plus 3 hours
            // gives 12:17.
            Assert.Equal(new DateTime(2024, 3, 12, 12, 17, 0), info.GetNextRun(new DateTime(2024, 3, 12, 9, 17, 0)));
        }

        [Fact]
        public void Describe_FillsTheResourceTextsWithTheSchedule()
        {
            // Describe reads resource texts, so English is applied first; because Apply is
            // process-wide, this depends on the assembly running tests one at a time.
            LanguageManager.Apply("en");

            var once = new ScheduleInfo { Kind = RecurrenceKind.Once, FirstRun = new DateTime(2024, 3, 15, 8, 5, 0) };
            var daily = new ScheduleInfo { Kind = RecurrenceKind.Daily, TimeOfDay = new TimeSpan(7, 5, 0) };
            var weekly = new ScheduleInfo { Kind = RecurrenceKind.Weekly, WeekDay = DayOfWeek.Friday, TimeOfDay = new TimeSpan(18, 30, 0) };
            var hourly = new ScheduleInfo { Kind = RecurrenceKind.Hourly, IntervalHours = 6 };

            // In English the date is expected as day/month/year with a 24-hour clock.
            Assert.Contains("15/03/2024 08:05", once.Describe());
            Assert.Contains("07:05", daily.Describe());
            Assert.Contains("Friday", weekly.Describe());
            Assert.Contains("18:30", weekly.Describe());
            // Only the interval number is checked, because the wording around it comes from the
            // resources.
            Assert.Contains("6", hourly.Describe());
        }
    }
}
