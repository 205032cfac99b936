/*
 * Declares operations on named scheduled tasks built on the TaskScheduler library's TaskDefinition
 * and ExecAction, with ResultCode as the outcome of CreateTask.
 */
using Microsoft.Win32.TaskScheduler;
using System;

namespace Evritra.VantageService.EventPump.KnownEventSource.Interfaces
{
    public enum ResultCode
    {
        /// <summary>
        /// Succeed is 0, so a default ResultCode reads as success.
        /// </summary>
        Succeed,
        Existed,
        NotExisted,
        Error
    }

    public interface ISchedulerTaskHelper
    {
        ResultCode CreateTask(String taskName, TaskDefinition td);
        void UpdateActionForTask(string taskName, ExecAction execActon);
        bool Exists(string taskName);
        bool DeleteTask(string taskName);
        bool IsDuplicate(string taskName, string content);
        DateTime GetNextRunTime(string taskName);
    }

}
