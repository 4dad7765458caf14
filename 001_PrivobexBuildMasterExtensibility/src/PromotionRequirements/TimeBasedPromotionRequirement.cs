/*
 * Approves a promotion only when the local clock meets every configured calendar and time-of-day
 * condition. GetStatus checks day of month, week of month, day of week and the minute window, in
 * that order. It returns NotApproved at the first check that fails, so the message names only that
 * condition. GetDescription walks the same fields to build a sentence, and ExpandDaysOfWeek turns
 * the bit mask into day names for both. A zero field means that condition is not applied, equal
 * after and before minutes turn the time window off, and the async override just wraps the
 * synchronous check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Web;
using Privobex.Documentation;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.PromotionRequirements
{
    [DisplayName("Day/Time-based")]
    [Description("Ensures that a promotion will occur on a specific day and time.")]
    [CustomEditor(typeof(TimeBasedPromotionRequirementEditor))]
    [Obsolete("Day/Time-based promotion requirement deprecated in favor of Deployment Windows.")]
    public sealed class TimeBasedPromotionRequirement : PromotionRequirement
    {
        /// <summary>
        /// All seven day bits set (1+2+4+8+16+32+64). The editor stores this when no day is chosen,
        /// and GetDescription shows it as any day.
        /// </summary>
        internal const int EveryDay = 127;

        [Persistent]
        public int DayOfMonth { get; set; }
        [Persistent]
        public int WeekOfMonth { get; set; }
        /// <summary>
        /// Bit i stands for the DayOfWeek whose value is i, with Sunday as bit 0. For example,
        /// Monday plus Friday is (1&lt;&lt;1)|(1&lt;&lt;5) = 34.
        /// </summary>
        [Persistent]
        public int DayOfWeekBitMask { get; set; }
        /// <summary>
        /// Minutes after midnight, for example 540 for 09:00 and 1020 for 17:00.
        /// </summary>
        [Persistent]
        public int OccurAfterMinutes  { get; set; }
        [Persistent]
        public int OccurBeforeMinutes { get; set; }

        public override Task<PromotionRequirementStatus> GetStatusAsync(PromotionContext context)
        {
            return Task.FromResult(this.GetStatus(context));
        }
        private PromotionRequirementStatus GetStatus(PromotionContext context)
        {
            // DateTime.Now is local time, so every check follows the time zone of the machine
            // running it.
            var now = DateTime.Now;

            if (this.DayOfMonth > 0 && (now.Day != this.DayOfMonth))
            {
                return new PromotionRequirementStatus(PromotionRequirementState.NotApproved, new RichDescription("It is not day ", new Hilite(this.DayOfMonth.ToString()), " of the month."));
            }

            if (this.WeekOfMonth > 0)
            {
                // Weeks are seven-day blocks counted from the first of the month: day 15 gives
                // (14/7)+1 = 3, and day 29 gives 5.
                int weekOfMonth = ((now.Day - 1) / 7) + 1;
                if (weekOfMonth != this.WeekOfMonth)
                {
                    return new PromotionRequirementStatus(PromotionRequirementState.NotApproved, new RichDescription("It is not week ", new Hilite(this.WeekOfMonth.ToString()), " of the month."));
                }
            }

            // A zero mask skips this check. Otherwise today's bit must be set; a Wednesday (value
            // 3) needs bit 8.
            if (this.DayOfWeekBitMask != 0 && (this.DayOfWeekBitMask & (1 << (int)now.DayOfWeek)) == 0)
            {
                return new PromotionRequirementStatus(PromotionRequirementState.NotApproved, new RichDescription("It is not ", FormatFriendlyList(this.ExpandDaysOfWeek().Select(d => d.ToString())), "."));
            }

            if (this.OccurAfterMinutes != this.OccurBeforeMinutes)
            {
                var nowTime = (int)now.TimeOfDay.TotalMinutes;

                // This branch covers both bounds being set and also a before bound on its own.
                // With after 0 and before 1020, the nowTime < 0 test is never true, so only times
                // from 17:00 on fail.
                if ((this.OccurAfterMinutes != 0 && this.OccurBeforeMinutes != 0) || this.OccurAfterMinutes < this.OccurBeforeMinutes)
                {
                    // With after 540 and before 1020, 08:30 (510) and 17:00 (1020) both fail while
                    // 16:59 (1019) passes. The start is inclusive and the end exclusive.
                    if (nowTime >= this.OccurBeforeMinutes || nowTime < this.OccurAfterMinutes)
                    {
                        return new PromotionRequirementStatus(PromotionRequirementState.NotApproved, new RichDescription("The time is not between ", new Hilite(WUtil.FormatUtcDateTime(now.Date + TimeSpan.FromMinutes(this.OccurAfterMinutes))), " and ", new Hilite(WUtil.FormatUtcDateTime(now.Date + TimeSpan.FromMinutes(this.OccurBeforeMinutes))), "."));
                    }
                }
                else if (this.OccurAfterMinutes != 0)
                {
                    // Reached when only the after bound is set and before is 0, so any minute at
                    // or past the after value passes.
                    if (nowTime < this.OccurAfterMinutes)
                    {
                        return new PromotionRequirementStatus(PromotionRequirementState.NotApproved, new RichDescription("The time is not after ", new Hilite(WUtil.FormatUtcDateTime((now.Date + TimeSpan.FromMinutes(this.OccurAfterMinutes)))), "."));
                    }
                }
                else if (nowTime >= this.OccurBeforeMinutes)
                {
                    return new PromotionRequirementStatus(PromotionRequirementState.NotApproved, new RichDescription("The time is not before ", new Hilite(WUtil.FormatUtcDateTime((now.Date + TimeSpan.FromMinutes(this.OccurBeforeMinutes)))), "."));
                }
            }

            // Reached when every applied condition held, or when none was configured.
            return new PromotionRequirementStatus(PromotionRequirementState.Approved, "Promotion can occur at this time.");
        }
        public override RichDescription GetDescription()
        {
            var description = new RichDescription("Promotion must occur ");

            // Records whether any clause was added. If none was, a generic sentence replaces the
            // partly built "Promotion must occur ".
            bool included = false;

            if (this.DayOfMonth != 0)
            {
                included = true;
                description.AppendContent(new object[] { 
                    " when day of month is ",
                    new Hilite(this.DayOfMonth.ToString())
                });
            }

            if (this.WeekOfMonth != 0)
            {
                included = true;
                description.AppendContent(new object[] { 
                    " when week of month is ",
                    new Hilite(this.WeekOfMonth.ToString())
                });
            }

            if (this.DayOfWeekBitMask == EveryDay)
            {
                included = true;
                description.AppendContent(" on any day ");
            }
            else if (this.DayOfWeekBitMask != 0)
            {
                included = true;
                description.AppendContent(new object[] { 
                    " on ",
                    FormatFriendlyList(this.ExpandDaysOfWeek().Select(d => d.ToString()))
                });
            }

            if (this.OccurAfterMinutes != this.OccurBeforeMinutes)
            {
                // Today's date serves only as a base for turning minute offsets into DateTime
                // values that can be formatted.
                var date = DateTime.Now.Date;

                // Uses the same branch conditions as GetStatus, so the sentence matches the check
                // that will run.
                if ((this.OccurAfterMinutes != 0 && this.OccurBeforeMinutes != 0) || this.OccurAfterMinutes < this.OccurBeforeMinutes)
                {
                    included = true;
                    description.AppendContent(new object[] { 
                        " between ", 
                        new Hilite(WUtil.FormatUtcDateTime(date + TimeSpan.FromMinutes(this.OccurAfterMinutes))), 
                        " and ", 
                        new Hilite(WUtil.FormatUtcDateTime(date + TimeSpan.FromMinutes(this.OccurBeforeMinutes))) 
                    });
                }
                else if (this.OccurAfterMinutes != 0)
                {
                    included = true;
                    description.AppendContent(new object[] {
                        " after ",
                        new Hilite(WUtil.FormatUtcDateTime(date + TimeSpan.FromMinutes(this.OccurAfterMinutes)))
                    });
                }
                else
                {
                    included = true;
                    description.AppendContent(new object[] {
                        " before ",
                        new Hilite(WUtil.FormatUtcDateTime(date + TimeSpan.FromMinutes(this.OccurBeforeMinutes)))
                    });
                }
            }

            if (!included)
            {
                return new RichDescription("Promotion may occur at any time.");
            }

            return description;
        }

        private IEnumerable<DayOfWeek> ExpandDaysOfWeek()
        {
            for (int i = 0; i < 7; i++)
            {
                // Yields days in enum order, Sunday first, so mask 34 lists Monday and then
                // Friday.
                if ((this.DayOfWeekBitMask & (1 << i)) != 0)
                {
                    yield return (DayOfWeek)i;
                }
            }
        }
    }
}
