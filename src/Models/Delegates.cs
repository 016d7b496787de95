/*
 * Callback signatures for change notifications: parameterless ones for saves, adds and deletions,
 * and ones that pass a task, a string, an int, a date or a list of result rows.
 */
using System;
using System.Collections.Generic;
using PlannerAddIn.Consent;

namespace PlannerAddIn
{
    public delegate void TaskSaved();
    public delegate void PlannerTaskAddDelegate();
    public delegate void ActionUpdateDelegate(List<Dictionary<string, object>> result);
    public delegate void TaskWrapperChanged(TaskWrapper taskWrapper);
    public delegate void LinkedTaskDeleted();
    public delegate void StringChanged(string value);
    public delegate void IntChanged(int value);
    public delegate void DateChanged(DateTime value);
}
