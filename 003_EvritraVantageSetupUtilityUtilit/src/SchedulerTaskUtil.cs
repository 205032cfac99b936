/*
 * Wraps the Windows Task Scheduler through TaskService.Instance to look up, register and remove
 * scheduled tasks. CreateTask registers a definition in a folder, creating the folder if it is
 * missing. The public CleanTaskFolder resolves a path and hands it to the private overload, which
 * empties the folder tree and then deletes it.
 */
using Microsoft.Win32.TaskScheduler;
using Evritra.VantageService.Utilities;
using System;

namespace Evritra.Vantage.SetupUtility.Utilities
{
    public static class SchedulerTaskUtil
    {
        /// <summary>
        /// Does nothing when the folder cannot be found.
        /// </summary>
        public static void CleanTaskFolder(string folderPath)
        {
            using (var folder = TaskService.Instance.GetFolder(folderPath))
            {
                if (folder != null)
                {
                    CleanTaskFolder(folder);
                }
            }
        }

        public static bool TaskExists(string taskName)
        {
            // Only the part after the last backslash is kept, and that name is searched for in all
            // folders. So "A\Job" also matches a task named Job in any other folder.
            int index = taskName.LastIndexOf("\\", StringComparison.InvariantCultureIgnoreCase);
            if (index != -1)
            {
                taskName = taskName.Substring(index + 1);
            }
            return TaskService.Instance.FindTask(taskName, true) != null;
        }

        public static void CreateTask(string taskRootPath, string taskName, TaskDefinition td)
        {
            try
            {
                // A missing folder is created under the root folder. Errors are logged and not
                // rethrown, so a failed registration is silent to callers.
                using (var folder = TaskService.Instance.GetFolder(taskRootPath) ?? TaskService.Instance.RootFolder.CreateFolder(taskRootPath, null, true))
                {
                    folder.RegisterTaskDefinition(taskName, td);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
        }

        private static void CleanTaskFolder(TaskFolder folder)
        {
            // Hidden tasks are listed too, since they also keep the folder from being empty.
            foreach (var task in folder.EnumerateTasks(null, true))
            {
                folder.DeleteTask(task.Name, false);
            }
            foreach (var f in folder.EnumerateFolders(null))
            {
                CleanTaskFolder(f);
            }
            // Deletion happens after its tasks and subfolders are removed, because the Task
            // Scheduler refuses to delete a folder that still holds anything.
            folder.Parent.DeleteFolder(folder.Name, false);
        }
    }
}
