/*
 * Four kinds of subscription arguments, each turning the list it stores into the hashes that
 * EventSubArgs.Hashes reports and that GetEventHash must match. The base class calls Merge and
 * Remove only after checking that the other arguments have the same runtime type, so the casts
 * inside them hold. A null list means different things by kind: null Triggers stands for every
 * trigger, while null Tasks or Keys stands for none. Remove reports whether anything went, and
 * TryRemove diffs Hashes before and after the call to name what went.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs
{
    /// <summary>
    /// An event heard by name; removing it removes the whole subscription.
    /// </summary>
    public class CustomEventSubArgs : EventSubArgs
    {
        /// <summary>
        /// The only hash is the name itself, which is what GetEventHash returns for events it does
        /// not split by variant; once Remove clears EventName there are no hashes at all.
        /// </summary>
        public override IEnumerable<string> Hashes => EventName == null ? Enumerable.Empty<string>() : new[] { EventName };

        /// <summary>
        /// A name-only subscription has no variants, so merging has nothing to add.
        /// </summary>
        protected override void Merge(EventSubArgs other)
        {
        }

        protected override bool Remove(EventSubArgs other)
        {
            // Clearing the name empties Hashes; the base class has already required the same
            // EventName, so the removal always counts.
            EventName = null;
            return true;
        }
    }

    /// <summary>
    /// The session changes heard, by trigger; without triggers, all of them.
    /// </summary>
    public class SessionChangeSubArgs : EventSubArgs
    {
        /// <summary>
        /// Null means every value of SessionChangeTrigger.
        /// </summary>
        public SessionChangeTrigger[] Triggers { get; set; }

        /// <summary>
        /// Each hash is EventName, an underscore and the trigger's name, built with the same Hash
        /// call GetEventHash uses, so EventName must equal the event's own name for events to
        /// match.
        /// </summary>
        public override IEnumerable<string> Hashes =>
            (Triggers ?? (SessionChangeTrigger[])Enum.GetValues(typeof(SessionChangeTrigger)))
            .Select(trigger => Hash(EventName, trigger.ToString()));

        protected override void Merge(EventSubArgs other)
        {
            var triggers = ((SessionChangeSubArgs)other).Triggers;
            // Null on either side already covers every trigger, so the result stays null;
            // otherwise the sets are unioned, e.g. {A, B} with {B, C} gives {A, B, C}.
            Triggers = Triggers == null || triggers == null ? null : Triggers.Union(triggers).ToArray();
        }

        protected override bool Remove(EventSubArgs other)
        {
            var triggers = ((SessionChangeSubArgs)other).Triggers;
            // Removing with null triggers drops all of them; otherwise a null list is first
            // expanded to every enum value so the difference can be taken.
            var kept = triggers == null ? new SessionChangeTrigger[0] : (Triggers ?? (SessionChangeTrigger[])Enum.GetValues(typeof(SessionChangeTrigger))).Except(triggers).ToArray();
            // A null list always reports a removal; a set list reports one only when it shrank.
            var removed = Triggers == null || kept.Length < Triggers.Length;
            // After removing everything this is an empty array, not null, so Hashes yields nothing
            // instead of falling back to every trigger.
            Triggers = kept;
            return removed;
        }
    }

    /// <summary>
    /// Scheduled tasks: each runs ScheduleEventAction, which fires ScheduledTaskTimeUp of that task.
    /// </summary>
    public class ScheduleSubArgs : EventSubArgs
    {
        public ScheduledTask[] Tasks { get; set; }

        /// <summary>
        /// Hashes are keyed to ScheduledTaskTimeUp rather than to EventName, so they equal
        /// GetEventHash's hash for that event's TaskName.
        /// </summary>
        public override IEnumerable<string> Hashes =>
            (Tasks ?? new ScheduledTask[0]).Select(task => Hash(nameof(KnownEvents.ScheduledTaskTimeUp), task.TaskName));

        /// <summary>
        /// A null Tasks makes the lifted comparison false, so at least one task is needed, and
        /// every task must carry a non-empty name.
        /// </summary>
        internal bool IsValid => Tasks?.Length > 0 && Tasks.All(task => !string.IsNullOrEmpty(task.TaskName));

        protected override void Merge(EventSubArgs other)
        {
            var added = ((ScheduleSubArgs)other).Tasks ?? new ScheduledTask[0];
            // Held tasks whose names match an incoming one (ordinal, case-sensitive) are dropped
            // and the incoming tasks are appended, e.g. held [a, b] with added [b'] gives [a, b'].
            Tasks = (Tasks ?? new ScheduledTask[0]).Where(task => added.All(next => next.TaskName != task.TaskName))
                .Concat(added).ToArray();
        }

        protected override bool Remove(EventSubArgs other)
        {
            // Tasks are matched by name only; the other side's start times and intervals play no
            // part.
            var names = ((ScheduleSubArgs)other).Tasks?.Select(task => task.TaskName).ToList() ?? new List<string>();
            var kept = (Tasks ?? new ScheduledTask[0]).Where(task => !names.Contains(task.TaskName)).ToArray();
            var removed = kept.Length < (Tasks?.Length ?? 0);
            Tasks = kept;
            return removed;
        }

        /// <summary>
        /// A task's name and when it runs: first at StartTime, then every IntervalMinutes (0: once).
        /// </summary>
        public class ScheduledTask
        {
            public string TaskName { get; set; }

            public DateTime StartTime { get; set; }

            public int IntervalMinutes { get; set; }
        }
    }

    /// <summary>
    /// Registry keys watched by the registry event add-in; its change events are heard by name.
    /// </summary>
    public class RegistryChangeEventSubArgs : EventSubArgs
    {
        public string[] Keys { get; set; }

        /// <summary>
        /// Keys only decide whether the subscription listens at all: every key shares the single
        /// hash EventName, so matching cannot tell which key changed.
        /// </summary>
        public override IEnumerable<string> Hashes => Keys?.Length > 0 ? new[] { EventName } : Enumerable.Empty<string>();

        protected override void Merge(EventSubArgs other)
        {
            // Keys differing only in case count once, keeping the first spelling.
            Keys = (Keys ?? new string[0]).Union(((RegistryChangeEventSubArgs)other).Keys ?? new string[0], StringComparer.OrdinalIgnoreCase).ToArray();
        }

        protected override bool Remove(EventSubArgs other)
        {
            var kept = (Keys ?? new string[0]).Except(((RegistryChangeEventSubArgs)other).Keys ?? new string[0], StringComparer.OrdinalIgnoreCase).ToArray();
            // A removal counts only when fewer keys remain; once none are left, Hashes is empty.
            var removed = kept.Length < (Keys?.Length ?? 0);
            Keys = kept;
            return removed;
        }
    }
}
