/*
 * Walks a Task Scheduler folder tree depth first and adds a StartRow to the shared list for each
 * task that has a trigger of type 8 or 9. A folder's own tasks are handled before its subfolders.
 * A task that throws while being read is skipped without stopping the walk.
 */
using System;
using System.Collections.Generic;

namespace Deckhand
{
    public partial class MainApp
    {
        private static void CollectTasks(dynamic folder, List<StartRow> rows)
        {
            // Returning here also skips recursion, so nothing under a path starting with
            // "\Microsoft" is listed, in any letter case.
            if (((string)folder.Path).StartsWith("\\Microsoft", StringComparison.OrdinalIgnoreCase)) return;
            var tasks = folder.GetTasks(1);
            int tCount = (int)tasks.Count;
            // These collections are 1-based, so the loop runs from 1 through Count inclusive.
            for (int i = 1; i <= tCount; i++)
            {
                dynamic task = tasks.Item(i);
                try
                {
                    bool hasBootTrigger = false;
                    var triggers = task.Definition.Triggers;
                    int trCount = (int)triggers.Count;
                    for (int t = 1; t <= trCount; t++)
                    {
                        int trType = (int)triggers.Item(t).Type;
                        if (trType == 9 || trType == 8) { hasBootTrigger = true; break; }
                    }
                    if (!hasBootTrigger) continue;

                    // The command stays empty when there is no action, the first action is not
                    // type 0, or reading the actions fails, and the row is still added.
                    string cmd = "";

                    // extract command from the first action of the task
                    try
                    {
                        var taskActions = task.Definition.Actions;
                        if ((int)taskActions.Count >= 1)
                        {
                            var act = taskActions.Item(1);
                            // A null Arguments becomes empty, and Trim drops the joining space.
                            if ((int)act.Type == 0) // TASK_ACTION_EXEC
                                cmd = ((string)act.Path + " " + (act.Arguments ?? "")).Trim();
                        }
                    }
                    catch { }

                    // Enabled sets both the State text and its colour.
                    bool enabled = task.Enabled;
                    rows.Add(new StartRow
                    {
                        Name       = task.Name,
                        Command    = cmd,
                        Source     = "Task Scheduler",
                        Kind       = "task",
                        RawPath    = task.Path,
                        Enabled    = enabled,
                        State      = enabled ? "ENABLED" : "DISABLED",
                        StateColor = enabled ? "#2B8A3E" : "#C92A2A",
                    });
                }
                catch { }
            }
            var subs = folder.GetFolders(0);
            int sCount = (int)subs.Count;
            for (int i = 1; i <= sCount; i++)
                CollectTasks(subs.Item(i), rows);
        }
    }
}
