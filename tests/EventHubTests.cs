/*
 * Checks event subscriptions end to end. A subscription is built from a name and serialized
 * arguments, and its EventSubArgs is then asked whether an event should be handled. The tests
 * merge and remove argument sets, round-trip a full subscription set through XML, and check the
 * blocking queue's order, timeout callbacks and disposal. The helpers serialize typed argument
 * objects to the JSON each subscription carries, so every test parses arguments the same way a
 * stored subscription would.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.CollectionUtil;
using Evritra.VantageService.Utilities.Contract.subscription;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.SerializeUtil;
using Xunit;

namespace Tests
{
    public class EventHubTests
    {
        /// <summary>
        /// Every event built here carries session id 1, so only the trigger differs between the
        /// events these tests compare.
        /// </summary>
        private static Event SessionChange(SessionChangeTrigger trigger) => new Event
        {
            Name = "SessionChange",
            EventArgs = new SessionChangeEventArgs { Trigger = trigger, SessionId = 1 }.ToJson()
        };

        /// <summary>
        /// A null args leaves SubscriptionArgsJson null, which the argumentless tests rely on;
        /// otherwise args is serialized as its runtime type, not as object.
        /// </summary>
        private static EventSubscription Subscription(string name, object args) => new EventSubscription
        {
            Name = name,
            SubscriptionArgsJson = args == null ? null : SerializationReflect.ToJson(args, args.GetType())
        };

        /// <summary>
        /// What EventSubscriptionExtension.Remove keeps: the reduced arguments, written back to JSON.
        /// </summary>
        private static EventSubscription Unregister(EventSubscription from, EventSubscription toRemove, out string[] removed)
        {
            // The arguments are reduced in place and then written back through Subscription, so
            // later checks parse the reduced JSON afresh.
            var args = from.EventSubArgs;
            // A call that removes nothing fails the test; removed receives the event hashes that
            // were taken out.
            Assert.True(args.TryRemove(toRemove.EventSubArgs, out removed));
            return Subscription(from.Name, args);
        }

        [Fact]
        public void SessionChangeTriggersAreHeardUntilUnregistered()
        {
            // Two triggers are listed: Logon is heard, and Lock, which is not listed, is not.
            var subscription = Subscription("SessionChange", new SessionChangeSubArgs
            {
                Triggers = new[] { SessionChangeTrigger.SessionLogon, SessionChangeTrigger.SessionUnlock }
            });
            Assert.True(subscription.EventSubArgs.ShouldHandleEvent(SessionChange(SessionChangeTrigger.SessionLogon)));
            Assert.False(subscription.EventSubArgs.ShouldHandleEvent(SessionChange(SessionChangeTrigger.SessionLock)));

            // Removing Unlock leaves Logon in place. removed then holds exactly one entry, the
            // hash GetEventHash gives for an Unlock event, so removal and matching key on the same
            // hash.
            subscription = Unregister(subscription, Subscription("SessionChange",
                new SessionChangeSubArgs { Triggers = new[] { SessionChangeTrigger.SessionUnlock } }), out var removed);
            Assert.Equal(new[] { EventSubArgs.GetEventHash(SessionChange(SessionChangeTrigger.SessionUnlock)) }, removed);
            Assert.False(subscription.EventSubArgs.ShouldHandleEvent(SessionChange(SessionChangeTrigger.SessionUnlock)));
            Assert.True(subscription.EventSubArgs.ShouldHandleEvent(SessionChange(SessionChangeTrigger.SessionLogon)));

            // Once the last trigger is gone, the re-serialized subscription reads back with null
            // EventSubArgs rather than an empty set.
            subscription = Unregister(subscription, Subscription("SessionChange",
                new SessionChangeSubArgs { Triggers = new[] { SessionChangeTrigger.SessionLogon } }), out _);
            Assert.Null(subscription.EventSubArgs);
        }

        [Fact]
        public void ScheduledTaskSubscriptionHearsTimeUpOfItsOwnTask()
        {
            // The subscription is named SchedulerTaskEvent, but it hears ScheduledTaskTimeUp
            // events and matches them by task name: TaskA is listed and TaskB is not.
            var subscription = Subscription("SchedulerTaskEvent", new ScheduleSubArgs
            {
                Tasks = new[] { new ScheduleSubArgs.ScheduledTask { TaskName = "TaskA", StartTime = DateTime.Now, IntervalMinutes = 60 } }
            });
            Event TimeUp(string task) => new Event
            {
                Name = "ScheduledTaskTimeUp",
                EventArgs = new ScheduleEventArgs { TaskName = task }.ToJson()
            };
            Assert.True(subscription.EventSubArgs.ShouldHandleEvent(TimeUp("TaskA")));
            Assert.False(subscription.EventSubArgs.ShouldHandleEvent(TimeUp("TaskB")));
        }

        [Fact]
        public void MergeAddsVariantsAndOtherEventsAreNotRemoved()
        {
            var logon = Subscription("SessionChange", new SessionChangeSubArgs { Triggers = new[] { SessionChangeTrigger.SessionLogon } });
            var args = logon.EventSubArgs;
            // AddOrUpdate merges a second SessionChange variant into the same arguments, so Lock
            // is now heard alongside Logon.
            args.AddOrUpdate(Subscription("SessionChange", new SessionChangeSubArgs { Triggers = new[] { SessionChangeTrigger.SessionLock } }).EventSubArgs);
            Assert.True(args.ShouldHandleEvent(SessionChange(SessionChangeTrigger.SessionLock)));

            // Removing an argumentless subscription for another event name takes nothing away.
            // TryRemove returns false, and removed is an empty array, not null, since Assert.Empty
            // would fail on null.
            Assert.False(args.TryRemove(Subscription("Custom", null).EventSubArgs, out var removed));
            Assert.Empty(removed);
        }

        [Fact]
        public void ArgumentlessSubscriptionIsHeardByNameAndBadArgumentsDoNotParse()
        {
            var custom = Subscription("SelfSelectChanged", null);
            // With no arguments, the subscription matches on the event name alone, whatever
            // EventArgs holds.
            Assert.True(custom.EventSubArgs.ShouldHandleEvent(new Event { Name = "SelfSelectChanged", EventArgs = "{}" }));
            // Truncated JSON gives null EventSubArgs instead of throwing.
            Assert.Null(new EventSubscription { Name = "SessionChange", SubscriptionArgsJson = "{Triggers:" }.EventSubArgs);
            // Missing JSON for an event whose subscriptions take arguments also gives null.
            Assert.Null(new EventSubscription { Name = "SchedulerTaskEvent" }.EventSubArgs);
        }

        [Fact]
        public void FullSubscriptionRoundTripsThroughXml()
        {
            var full = new FullEventSubscrition
            {
                EventSubscriptions = new[]
                {
                    Subscription("SelfSelectChanged", null),
                    Subscription("SessionChange", new SessionChangeSubArgs { Triggers = new[] { SessionChangeTrigger.SessionLogon } })
                }
            };
            // Entries are compared as name plus JSON, so names, order and argument text must all
            // survive ToXml and FromXml. A null JSON and an empty one compare equal here.
            var back = FullEventSubscrition.FromXml(full.ToXml());
            Assert.Equal(full.EventSubscriptions.Select(s => s.Name + s.SubscriptionArgsJson),
                back.EventSubscriptions.Select(s => s.Name + s.SubscriptionArgsJson));
        }

        [Fact]
        public void QueueKeepsOrderTimesOutRepeatedlyAndEndsOnDispose()
        {
            // The queue is disposed inside the block to wake the waiter, and again when the using
            // ends, so a second Dispose must not throw.
            using (var queue = new EventDrivenQueue<int>())
            {
                queue.Enqueue(1);
                queue.Enqueue(2);
                // Items come out in enqueue order; null means no timeout callback, and the last
                // argument is the wait per timeout.
                Assert.True(queue.TryDequeue(out var first, null, 100));
                Assert.True(queue.TryDequeue(out var second, null, 100));
                Assert.Equal(new[] { 1, 2 }, new[] { first, second });

                var timeouts = 0;
                // On an empty queue, the waiter calls the timeout callback after each 50 wait and
                // keeps waiting. Over the 400 ms sleep that is about 8 calls; the range 3 to 10
                // allows for scheduling slack. Interlocked is used because the callback runs on
                // the task's thread.
                var waiting = Task.Run(() => queue.TryDequeue(out _, () => Interlocked.Increment(ref timeouts), 50));
                Thread.Sleep(400);
                // Disposal ends the wait, and TryDequeue then returns false.
                queue.Dispose();
                Assert.False(waiting.Result);
                Assert.InRange(timeouts, 3, 10);
            }
        }
    }
}
