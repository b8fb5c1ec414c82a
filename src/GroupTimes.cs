/*
 * Holds a description with a start and end time for one group and derives the span between them.
 * The parameterless constructor leaves the description null and both times at DateTime.MinValue,
 * so getDuration returns zero until the setters fill them in.
 */
using System;

namespace ExcelAddIn_Visio

{
    class GroupTimes
    {
        private String groupDescription;
        private DateTime beginningTime;
        private DateTime endingTime;

        public GroupTimes(String groupDesc, DateTime beginTime, DateTime endTime)
        {
            groupDescription = groupDesc;
            beginningTime = beginTime;
            endingTime = endTime;
        }

        public GroupTimes()
        {
        }

        public String getGroupDescription()
        {
            return groupDescription;
        }

        public DateTime getBeginningTime()
        {
            return beginningTime;
        }

        public DateTime getEndingTime()
        {
            return endingTime;
        }

        public void setGroupDescription(String groupDesc)
        {
            groupDescription = groupDesc;
        }

        public void setBeginningTime(DateTime beginTime)
        {
            beginningTime = beginTime;
        }

        public void setEndingTime(DateTime endTime)
        {
            endingTime = endTime;
        }

        /// <summary>
        /// No ordering is enforced, so an end before the start gives a negative TimeSpan; for
        /// example, 10:00 to 09:30 yields minus 30 minutes.
        /// </summary>
        public TimeSpan getDuration()
        {
            return endingTime - beginningTime;
        }
    }
}
