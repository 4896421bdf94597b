/*
 * Stand-in for the host panel's SDK (ModuleShared), which no registry serves: the results and
 * background tasks that a plug-in hands back to the panel.
 */
using System;
using System.Threading.Tasks;

namespace ModuleShared
{
    public enum SupportedOS
    {
        Linux,
        Windows
    }

    public class RawString
    {
        private readonly string value;

        public RawString(string value)
        {
            this.value = value;
        }

        public static explicit operator RawString(string value) => new RawString(value);

        public override string ToString() => value;
    }

    public class ActionResult
    {
        public bool Status { get; protected set; }
        public string Reason { get; protected set; }

        public ActionResult(bool Status, RawString Reason)
        {
            this.Status = Status;
            this.Reason = Reason?.ToString();
        }

        public static ActionResult Success => new ActionResult(true, null);

        public static ActionResult FailureReason(RawString Reason) => new ActionResult(false, Reason);
    }

    public enum TaskState
    {
        Running,
        Completed,
        Faulted,
        Cancelled
    }

    /// <summary>
    /// A unit of background work shown to the user. The first End decides how it ended; work that
    /// returns without ending completes it, and work that throws faults it.
    /// </summary>
    public class RunningTask : ActionResult
    {
        public string Description { get; set; }
        public bool IsIndeterminate { get; set; }
        public bool CancelPending { get; set; }
        public string Speed { get; set; }
        public int ProgressPercent { get; set; }
        public TaskState State { get; private set; } = TaskState.Running;
        public Task Work { get; private set; } = Task.CompletedTask;

        public RunningTask(string Description, bool IsIndeterminate) : base(true, null)
        {
            this.Description = Description;
            this.IsIndeterminate = IsIndeterminate;
        }

        public RunningTask RunAsync(Func<RunningTask, Task> work)
        {
            Work = Task.Run(async () =>
            {
                try
                {
                    await work(this);
                    End(TaskState.Completed, "");
                }
                catch (Exception ex)
                {
                    End(TaskState.Faulted, ex.Message);
                }
            });
            return this;
        }

        public void End(TaskState state, string reason)
        {
            lock (this)
            {
                if (State != TaskState.Running) return;
                State = state;
                Status = state == TaskState.Completed;
                Reason = reason;
            }
        }

        public static new RunningTask FailureReason(RawString Reason)
        {
            var task = new RunningTask(Reason?.ToString(), false);
            task.End(TaskState.Faulted, Reason?.ToString());
            return task;
        }
    }
}
