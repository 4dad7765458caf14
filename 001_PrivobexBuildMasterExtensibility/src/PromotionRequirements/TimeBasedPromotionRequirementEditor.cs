/*
 * Web editor for the day/time promotion requirement. CreateEditorControl builds the input controls
 * and keeps references in fields, BindToInstance copies a saved requirement into them, and
 * WriteToInstance reads them back. The controls must be created before either bind method runs,
 * because both use the fields it sets. Empty text boxes become 0 and an empty day list becomes the
 * all-days mask, and the requirement reads both as no restriction.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using Privobex.Web.Controls;
using Privobex.Web.Editors;
using InfoBox = Privobex.BuildMaster.Web.Controls.InfoBox;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.PromotionRequirements
{
    [Obsolete("Day/Time-based promotion requirement deprecated in favor of Deployment Windows.")]
    internal sealed class TimeBasedPromotionRequirementEditor : PromotionRequirementEditor
    {
        private ValidatingTextBox txtDayOfMonth;
        private ValidatingTextBox txtWeekOfMonth;
        private TimePicker ctlOccursAfterTime;
        private TimePicker ctlOccursBeforeTime;
        private TagTextBox ctlDayOfWeek;

        public override void BindToInstance(object instance)
        {
            var promo = (TimeBasedPromotionRequirement)instance;

            // Zero is shown as an empty box, so the "any" default text appears instead of a
            // literal 0.
            this.txtDayOfMonth.Text = (promo.DayOfMonth == 0) ? null : promo.DayOfMonth.ToString();
            this.txtWeekOfMonth.Text = (promo.WeekOfMonth == 0) ? null : promo.WeekOfMonth.ToString();

            const int EveryDay = 127;
            // An all-days mask selects no tags, so it shows as "any". WriteToInstance turns no
            // tags back into 127, which keeps the value stable when the form is saved again.
            if (promo.DayOfWeekBitMask != EveryDay)
            {
                for (int i = 0; i < 7; i++)
                {
                    if ((promo.DayOfWeekBitMask & (1 << i)) != 0)
                    {
                        this.ctlDayOfWeek.SelectedTags.Add(((DayOfWeek)i).ToString());
                    }
                }
            }

            this.ctlOccursAfterTime.TimeFromMidnight = TimeSpan.FromMinutes(promo.OccurAfterMinutes);
            this.ctlOccursBeforeTime.TimeFromMidnight = TimeSpan.FromMinutes(promo.OccurBeforeMinutes);
        }

        public override void WriteToInstance(object instance)
        {
            string[] daysOfWeek;
            // Selected tags are used when there are any. Otherwise the posted form field of the
            // same name is read directly, which is why the control is given the name
            // "ctlDayOfWeek".
            if (this.ctlDayOfWeek.SelectedTags?.Count > 0)
            {
                daysOfWeek = this.ctlDayOfWeek.SelectedTags.Select(t => t).ToArray();
            }
            else
            {
                var value = HttpContext.Current.Request.Form["ctlDayOfWeek"];
                if (string.IsNullOrWhiteSpace(value))
                {
                    daysOfWeek = new string[0];
                }
                else
                {
                    // The posted value is a comma-separated list of day names, for example
                    // "Monday,Friday".
                    daysOfWeek = value.Split(new[] { ',' });
                }
            }

            var promo = (TimeBasedPromotionRequirement)instance;
            promo.DayOfMonth = AH.ParseInt(this.txtDayOfMonth.Text) ?? 0;
            promo.WeekOfMonth = AH.ParseInt(this.txtWeekOfMonth.Text) ?? 0;
            // Each name is turned into its bit with Enum.Parse, and the bits are ORed together.
            // "Monday,Friday" gives 2|32 = 34, and no names gives the single default 127. A name
            // that is not a DayOfWeek member makes Enum.Parse throw.
            promo.DayOfWeekBitMask = daysOfWeek.Select(t => (1 << (int)Enum.Parse(typeof(DayOfWeek), t))).DefaultIfEmpty(TimeBasedPromotionRequirement.EveryDay).Aggregate((a, b) => a | b);
            // Truncates to whole minutes, the unit that GetStatus compares against.
            promo.OccurAfterMinutes = (int)this.ctlOccursAfterTime.TimeFromMidnight.Value.TotalMinutes;
            promo.OccurBeforeMinutes = (int)this.ctlOccursBeforeTime.TimeFromMidnight.Value.TotalMinutes;
        }

        protected override ISimpleControl CreateEditorControl()
        {
            // The pattern accepts an empty box or 0 to 31, including a leading zero such as "07".
            this.txtDayOfMonth = new ValidatingTextBox
            {
                Type = ValidationDataType.Integer,
                ValidationExpression = @"^((3[0-1])|([0-2]?[0-9]))?$",
                DefaultText = "any"
            };

            // The pattern accepts an empty box or a single digit from 1 to 6.
            this.txtWeekOfMonth = new ValidatingTextBox
            {
                Type = ValidationDataType.Integer,
                ValidationExpression = @"^[1-6]?$",
                DefaultText = "any"
            };

            // Both pickers start at midnight, and equal after and before values leave the time
            // window off.
            this.ctlOccursAfterTime = new TimePicker
            {
                TimeFromMidnight = TimeSpan.Zero
            };

            this.ctlOccursBeforeTime = new TimePicker
            {
                TimeFromMidnight = TimeSpan.Zero
            };

            // Offers the seven DayOfWeek names as tags, which are the same strings Enum.Parse
            // reads back in WriteToInstance.
            this.ctlDayOfWeek = new TagTextBox(Enum.GetNames(typeof(DayOfWeek)))
            {
                DefaultText = "any",
                ID = "ctlDayOfWeek",
                Attributes = { { "name", "ctlDayOfWeek" } }
            };

            return new SimpleVirtualCompositeControl(
                InfoBox.Warning(
                    new SimpleHtml.P("For deployments that must occur within a certain time window, Deployment Windows should be used in favor of the legacy day/time-based promotion requirement. Multiple deployment windows can be specified for a single pipeline stage in addition to an optional time zone for global deployments. Additionally, more context is shown for deployment windows when deployment is forbidden.")
                ),
                new SlimFormField("Day of month:", this.txtDayOfMonth),
                new SlimFormField("Week of month:", this.txtWeekOfMonth),
                new SlimFormField("Days of week:", this.ctlDayOfWeek),
                new SlimFormField("After:", this.ctlOccursAfterTime),
                new SlimFormField("Before:", this.ctlOccursBeforeTime)
            );
        }
    }
}
