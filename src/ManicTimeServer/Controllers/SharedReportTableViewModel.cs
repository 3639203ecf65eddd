/*
 * Models a shared report table as an array of date groups, each holding its total hours and rows
 * of tag combinations with notes and hours. The table's completeness is derived from the flag on
 * its last group only.
 */
using System;
using System.Linq;

namespace ManicTimeServer.Controllers
{
    public class SharedReportTableViewModel
    {
        public SharedReportTableGroupViewModel[] Groups { get; set; }

        public bool IsComplete
        {
            // Computed on every read rather than stored, so it follows any later reassignment of
            // Groups.
            get { return GetIsComplete(); }
        }

        private bool GetIsComplete()
        {
            var groups = this.Groups;
            // Null or empty groups count as complete; otherwise earlier groups are ignored, so
            // groups flagged [false, true] yield true.
            return groups == null || groups.Length == 0 || groups.Last().IsComplete;
        }

    }

    public class SharedReportTableGroupViewModel
    {

        public SharedReportTableGroupViewModel(DateTime date, SharedReportTableGroupItemViewModel[] tags, double totalHours, bool isComplete)
        {
            this.Date = date;
            this.Tags = tags;
            this.TotalHours = totalHours;
            this.IsComplete = isComplete;
        }

        public System.DateTime Date { get; set; }

        public double TotalHours { get; set; }

        public SharedReportTableGroupItemViewModel[] Tags { get; set; }

        /// <summary>
        /// Only the last group's value affects the table's IsComplete.
        /// </summary>
        public bool IsComplete { get; set; }

    }

    public class SharedReportTableGroupItemViewModel
    {
        public SharedReportTableGroupItemViewModel(string tagCombination, string notes, double totalHours)
        {
            this.TagCombination = tagCombination;
            this.Notes = notes;
            this.TotalHours = totalHours;
        }

        public string TagCombination { get; set; }

        public string Notes { get; set; }

        public double TotalHours { get; set; }
    }

}
