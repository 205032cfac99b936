// Stand-in for the members of the TaskScheduler package (Microsoft.Win32.TaskScheduler) the suite
// calls, in its namespace and shapes. Windows' Task Scheduler service is absent here, so this one
// does its work in the process that uses it: folders and tasks are kept by path in memory, and at
// each run time of a task's time trigger its ExecAction is started as a process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public sealed class TaskService
    {
        public static TaskService Instance { get; } = new TaskService();

        public TaskFolder RootFolder { get; } = new TaskFolder(null, "\\");

        public TaskDefinition NewTask() => new TaskDefinition();

        /// <summary>
        /// The folder at a path such as \A\B, or null.
        /// </summary>
        public TaskFolder GetFolder(string folderName)
        {
            lock (RootFolder)
            {
                var folder = RootFolder;
                foreach (var name in Split(folderName))
                {
                    if (!folder.Folders.TryGetValue(name, out folder))
                    {
                        return null;
                    }
                }
                return folder;
            }
        }

        /// <summary>
        /// The task at a path such as \A\B\Task, or null.
        /// </summary>
        public Task GetTask(string taskPath)
        {
            var index = taskPath.LastIndexOf('\\');
            var folder = GetFolder(index < 0 ? "\\" : taskPath.Substring(0, index));
            lock (RootFolder)
            {
                return folder != null && folder.Tasks.TryGetValue(taskPath.Substring(index + 1), out var task) ? task : null;
            }
        }

        public Task FindTask(string name, bool searchAllFolders)
        {
            return RootFolder.TasksOf(new Regex("^" + Regex.Escape(name) + "$", RegexOptions.IgnoreCase), searchAllFolders).FirstOrDefault();
        }

        internal static string[] Split(string path) => path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
    }

    public sealed class TaskFolder : IDisposable
    {
        internal readonly Dictionary<string, TaskFolder> Folders = new Dictionary<string, TaskFolder>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, Task> Tasks = new Dictionary<string, Task>(StringComparer.OrdinalIgnoreCase);

        internal TaskFolder(TaskFolder parent, string name)
        {
            Parent = parent;
            Name = name;
        }

        public string Name { get; }

        public TaskFolder Parent { get; }

        private static object Lock => TaskService.Instance.RootFolder;

        /// <summary>
        /// Creates the folders of a path such as \A\B under this one, each that is missing.
        /// </summary>
        public TaskFolder CreateFolder(string subFolderName, string sddlForm, bool exceptionOnExists)
        {
            lock (Lock)
            {
                var folder = this;
                var existed = true;
                foreach (var name in TaskService.Split(subFolderName))
                {
                    if (!folder.Folders.TryGetValue(name, out var child))
                    {
                        folder.Folders[name] = child = new TaskFolder(folder, name);
                        existed = false;
                    }
                    folder = child;
                }
                if (existed && exceptionOnExists)
                {
                    throw new IOException("Cannot create a file when that file already exists.");
                }
                return folder;
            }
        }

        /// <summary>
        /// Registers the task, replacing one of the same name, and schedules its runs.
        /// </summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            var task = new Task(path, definition);
            lock (Lock)
            {
                if (Tasks.TryGetValue(path, out var old))
                {
                    old.Stop();
                }
                Tasks[path] = task;
            }
            task.RegisterChanges();
            return task;
        }

        /// <summary>
        /// This folder's tasks; no task here is hidden, so includeHidden changes nothing.
        /// </summary>
        public IEnumerable<Task> EnumerateTasks(Regex filter, bool includeHidden)
        {
            return TasksOf(filter, false);
        }

        internal List<Task> TasksOf(Regex filter, bool recurse)
        {
            lock (Lock)
            {
                var tasks = Tasks.Values.Where(task => filter == null || filter.IsMatch(task.Name));
                return (recurse ? tasks.Concat(Folders.Values.SelectMany(folder => folder.TasksOf(filter, true))) : tasks).ToList();
            }
        }

        public IEnumerable<TaskFolder> EnumerateFolders(Predicate<TaskFolder> filter)
        {
            lock (Lock)
            {
                return Folders.Values.Where(folder => filter == null || filter(folder)).ToList();
            }
        }

        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            lock (Lock)
            {
                if (Tasks.TryGetValue(name, out var task))
                {
                    task.Stop();
                    Tasks.Remove(name);
                }
                else if (exceptionOnNotExists)
                {
                    throw new FileNotFoundException("The system cannot find the file specified.", name);
                }
            }
        }

        /// <summary>
        /// As in Windows, only an empty folder can be deleted.
        /// </summary>
        public void DeleteFolder(string subFolderName, bool exceptionOnNotExists)
        {
            lock (Lock)
            {
                if (!Folders.TryGetValue(subFolderName, out var folder))
                {
                    if (exceptionOnNotExists)
                    {
                        throw new FileNotFoundException("The system cannot find the file specified.", subFolderName);
                    }
                    return;
                }
                if (folder.Tasks.Count > 0 || folder.Folders.Count > 0)
                {
                    throw new IOException("The directory is not empty.");
                }
                Folders.Remove(subFolderName);
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A registered task. Its timer starts the definition's actions at each run time.
    /// </summary>
    public sealed class Task
    {
        private static readonly TimeSpan LongestWait = TimeSpan.FromDays(1);
        private Timer _timer;
        private DateTime _due;

        internal Task(string name, TaskDefinition definition)
        {
            Name = name;
            Definition = definition;
        }

        public string Name { get; }

        public TaskDefinition Definition { get; }

        /// <summary>
        /// DateTime.MinValue when the task runs no more.
        /// </summary>
        public DateTime NextRunTime => Definition.NextRunAfter(DateTime.Now);

        public void RegisterChanges()
        {
            lock (this)
            {
                _timer?.Dispose();
                _timer = new Timer(Run);
                Arm(DateTime.Now);
            }
        }

        internal void Stop()
        {
            lock (this)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private void Arm(DateTime after)
        {
            _due = Definition.NextRunAfter(after);
            if (_due != DateTime.MinValue)
            {
                var wait = _due - DateTime.Now;
                _timer.Change(wait < TimeSpan.Zero ? TimeSpan.Zero : wait > LongestWait ? LongestWait : wait, Timeout.InfiniteTimeSpan);
            }
        }

        private void Run(object state)
        {
            lock (this)
            {
                if (_timer == null)
                {
                    return;
                }
                if (DateTime.Now < _due)
                {
                    Arm(_due.AddTicks(-1));
                    return;
                }
                foreach (var action in Definition.Actions)
                {
                    // As in Windows, an action that cannot start fails only this run.
                    try
                    {
                        Process.Start(new ProcessStartInfo(action.Path, action.Arguments) { UseShellExecute = false })?.Dispose();
                    }
                    catch (Exception e)
                    {
                        Trace.TraceError("Task " + Name + ": " + e.Message);
                    }
                }
                Arm(_due);
            }
        }
    }

    public sealed class TaskDefinition
    {
        public List<TimeTrigger> Triggers { get; } = new List<TimeTrigger>();

        public List<ExecAction> Actions { get; } = new List<ExecAction>();

        /// <summary>
        /// The definition in Task Scheduler's XML, written from its triggers and actions.
        /// </summary>
        public string XmlText => new XElement("Task",
            new XElement("Triggers", Triggers.Select(trigger => new XElement("TimeTrigger",
                new XElement("StartBoundary", trigger.StartBoundary.ToString("s")),
                new XElement("Repetition", new XElement("Interval", XmlConvert.ToString(trigger.Repetition.Interval)))))),
            new XElement("Actions", Actions.Select(action => new XElement("Exec",
                new XElement("Command", action.Path), new XElement("Arguments", action.Arguments))))).ToString();

        /// <summary>
        /// The earliest run time of any trigger strictly after the given time, or DateTime.MinValue.
        /// </summary>
        internal DateTime NextRunAfter(DateTime after)
        {
            var times = Triggers.Select(trigger => trigger.NextRunAfter(after)).Where(time => time != DateTime.MinValue).ToList();
            return times.Count == 0 ? DateTime.MinValue : times.Min();
        }
    }

    public sealed class TimeTrigger
    {
        public TimeTrigger(DateTime startBoundary)
        {
            StartBoundary = startBoundary;
        }

        public DateTime StartBoundary { get; }

        public RepetitionPattern Repetition { get; } = new RepetitionPattern();

        /// <summary>
        /// At the start, then every interval after it; with no interval, once.
        /// </summary>
        internal DateTime NextRunAfter(DateTime after)
        {
            var start = StartBoundary.Kind == DateTimeKind.Utc ? StartBoundary.ToLocalTime() : StartBoundary;
            if (after < start)
            {
                return start;
            }
            var interval = Repetition.Interval.Ticks;
            return interval <= 0 ? DateTime.MinValue : start.AddTicks(((after - start).Ticks / interval + 1) * interval);
        }
    }

    public sealed class RepetitionPattern
    {
        public TimeSpan Interval { get; set; }
    }

    public sealed class ExecAction
    {
        public ExecAction(string path, string arguments)
        {
            Path = path;
            Arguments = arguments;
        }

        public string Path { get; }

        public string Arguments { get; }
    }
}
