/*
 * Turns scheduler subscriptions into Windows scheduled tasks inside one Task Scheduler folder. It
 * does so through a private ISchedulerTaskHelper. CreateTasks builds a definition for each task
 * and reconciles it with any task of the same name. DeleteTask removes the tasks, and
 * GetNextRuntime reads when a task will next run. Every check of whether a task exists looks it up
 * again in the folder.
 */
using System;
using System.IO;
using Evritra.Vantage.SetupUtility.Utilities;
using Evritra.VantageService.EventPump.KnownEventSource.Interfaces;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Microsoft.Win32.TaskScheduler;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    /// <summary>
    /// Keeps the Windows scheduled tasks of SchedulerTaskEvent subscriptions: each task runs
    /// ScheduleEventAction.exe with its name, which fires ScheduledTaskTimeUp of that task.
    /// </summary>
    public class SchedulerEventSource
    {
        /// <summary>
        /// The single instance is built on the first read of Instance; Lazy's default mode builds
        /// it only once, even across threads.
        /// </summary>
        private static readonly Lazy<SchedulerEventSource> InstanceLazy =
            new Lazy<SchedulerEventSource>(() => new SchedulerEventSource());

        /// <summary>
        /// The program beside the service's own files, so each task starts the copy that belongs to
        /// this install.
        /// </summary>
        private static readonly string ActionPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScheduleEventAction.exe");

        private readonly ISchedulerTaskHelper _helper = new SchedulerTaskHelper();

        private SchedulerEventSource()
        {
        }

        public static SchedulerEventSource Instance => InstanceLazy.Value;

        public DateTime GetNextRuntime(string taskName)
        {
            return _helper.GetNextRunTime(taskName);
        }

        /// <summary>
        /// Creates each task; one that exists already is created again when its schedule differs,
        /// else pointed at this service's ScheduleEventAction.exe.
        /// </summary>
        public void CreateTasks(ScheduleSubArgs args)
        {
            foreach (var task in args.Tasks)
            {
                var definition = TaskService.Instance.NewTask();
                var trigger = new TimeTrigger(task.StartTime);
                // An interval of zero or less leaves a single run at StartTime; 30 repeats the run
                // every 30 minutes from StartTime.
                if (task.IntervalMinutes > 0)
                {
                    trigger.Repetition.Interval = TimeSpan.FromMinutes(task.IntervalMinutes);
                }
                definition.Triggers.Add(trigger);
                // The task's name is the program's only argument.
                var action = new ExecAction(ActionPath, task.TaskName);
                definition.Actions.Add(action);

                // Both Succeed and Error end the work for this task here; only Existed goes on to
                // be compared.
                if (_helper.CreateTask(task.TaskName, definition) != ResultCode.Existed)
                {
                    continue;
                }
                // The whole XML text of the definitions is compared, so any difference at all
                // counts as a different schedule.
                if (_helper.IsDuplicate(task.TaskName, definition.XmlText))
                {
                    _helper.UpdateActionForTask(task.TaskName, action);
                }
                else if (_helper.DeleteTask(task.TaskName))
                {
                    _helper.CreateTask(task.TaskName, definition);
                }
            }
        }

        /// <summary>
        /// A task that cannot be deleted is only logged, so its subscription still ends; if it
        /// runs later, nobody listens for it.
        /// </summary>
        public void DeleteTask(ScheduleSubArgs args)
        {
            // Null arguments or a null task list delete nothing.
            foreach (var task in args?.Tasks ?? new ScheduleSubArgs.ScheduledTask[0])
            {
                try
                {
                    // A false result is not logged; only exceptions are.
                    _helper.DeleteTask(task.TaskName);
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn("Failed to delete scheduled task " + task.TaskName + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// The service's tasks in their own Task Scheduler folder.
        /// </summary>
        private class SchedulerTaskHelper : ISchedulerTaskHelper
        {
            /// <summary>
            /// Tasks are found under this folder as folder + "\" + name.
            /// </summary>
            private const string TaskFolder = "\\Evritra\\VantageService";

            public ResultCode CreateTask(string taskName, TaskDefinition td)
            {
                // An existing task is left untouched; CreateTasks decides what to do with it.
                if (Exists(taskName))
                {
                    return ResultCode.Existed;
                }
                SchedulerTaskUtil.CreateTask(TaskFolder, taskName, td);
                // Success is judged by finding the task again, not by what the create call
                // returned.
                return Exists(taskName) ? ResultCode.Succeed : ResultCode.Error;
            }

            public void UpdateActionForTask(string taskName, ExecAction execActon)
            {
                var task = Find(taskName);
                if (task == null)
                {
                    return;
                }
                // Every action the task had is replaced by the given one. RegisterChanges stores
                // the changed definition.
                task.Definition.Actions.Clear();
                task.Definition.Actions.Add(execActon);
                task.RegisterChanges();
            }

            public bool Exists(string taskName)
            {
                return Find(taskName) != null;
            }

            public bool DeleteTask(string taskName)
            {
                using (var folder = TaskService.Instance.GetFolder(TaskFolder))
                {
                    // With false, the library does not throw for a task that is absent; a missing
                    // folder deletes nothing. The check afterwards reports true for an absent
                    // task.
                    folder?.DeleteTask(taskName, false);
                }
                return !Exists(taskName);
            }

            public bool IsDuplicate(string taskName, string content)
            {
                // For a missing task, null is compared with content, which gives false for any
                // non-null content.
                return Find(taskName)?.Definition.XmlText == content;
            }

            public DateTime GetNextRunTime(string taskName)
            {
                // DateTime.MinValue stands for a task that does not exist.
                return Find(taskName)?.NextRunTime ?? DateTime.MinValue;
            }

            private static Task Find(string taskName)
            {
                using (var folder = TaskService.Instance.GetFolder(TaskFolder))
                {
                    // The folder is opened only to check that it exists; the task itself is
                    // fetched by its full path.
                    return folder == null ? null : TaskService.Instance.GetTask(TaskFolder + "\\" + taskName);
                }
            }
        }
    }
}
