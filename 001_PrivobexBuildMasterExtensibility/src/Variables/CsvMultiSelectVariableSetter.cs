/*
 * Tag-box setter for the CSV tags variable. The default value is a comma-separated string, and
 * BindToVariable preselects its parts. Reading the value compares the current selection with those
 * default parts, so an unchanged selection produces null rather than a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    internal sealed class CsvMultiSelectVariableSetter : TagTextBox, IVariableSetter<CsvMultiSelectVariable>
    {
        private string defaultValue;

        /// <summary>
        /// Rebuilt on every read from the stored default string; a null or empty default yields an
        /// empty set.
        /// </summary>
        private HashSet<string> DefaultValues
        {
            get
            {
                if (string.IsNullOrEmpty(this.defaultValue))
                    return new HashSet<string>();
                else
                    return this.SplitValues(this.defaultValue).ToHashSet(StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// Splits on commas and drops empty pieces without trimming: "a,,b" gives a and b, while
        /// "a, b" gives "a" and " b".
        /// </summary>
        private IEnumerable<string> SplitValues(string value)
        {
            return value.Split(
                new[] { "," },
                StringSplitOptions.RemoveEmptyEntries
            );
        }

        string IVariableSetter.VariableValue
        {
            get
            {
                // The set comparison ignores order and duplicates; with default "a,b", a selection
                // of b,a returns null, and a selection of just a returns "a".
                if (!this.DefaultValues.SetEquals(this.SelectedTags))
                    return string.Join(",", this.SelectedTags);
                return null;
            }
            set
            {
                // Adds to the current selection instead of replacing it.
                this.SelectedTags.AddRange(this.SplitValues(value));
            }
        }

        void IVariableSetter<CsvMultiSelectVariable>.BindToVariable(CsvMultiSelectVariable variable, string defaultValue)
        {
            // A null default is stored as empty, so DefaultValues is empty and any non-empty
            // selection counts as a change.
            this.defaultValue = defaultValue ?? string.Empty;
            this.AllowTagCreation = variable.AllowTagCreation;
            this.Tags = variable.Tags;
            this.SelectedTags.AddRange(this.DefaultValues);
        }
    }
}
