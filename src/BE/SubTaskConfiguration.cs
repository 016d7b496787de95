/*
 * Holds a task wrapper, a subtask id and a list of subtask strings; the list starts empty rather
 * than null.
 */
using PlannerAddIn.Consent;
using System.Collections.Generic;

namespace PlannerAddIn.BE
{
    public class SubTaskConfiguration
    {
        public TaskWrapper Task { get; set; }
        public string SubTaskId { get; set; }
        private List<string> _subTasks;
        public List<string> SubTasks { get => _subTasks; set => _subTasks = value; }

        public SubTaskConfiguration()
        {
            _subTasks = new List<string>();
        }

    }
}
