/*
 * Stand-in for the host panel's SDK (ModuleShared), which no registry serves: the services the
 * panel hands to a plug-in. The host in stubs/Host implements them.
 */
using System;

namespace ModuleShared
{
    public interface IRunningTasksManager
    {
        RunningTask CreateTask(string Title, string Description, bool indeterminate = true, bool showProgress = true, bool automatic = false);
    }

    public interface ILogger
    {
        void Info(string message);
        void Warning(string message);
        void Debug(string message);
        void Error(string message);
        void Activity(string message);
        void WriteException(Exception ex);
        void WriteExceptionDebug(Exception ex);
    }

    public interface IPlatformInfo
    {
        SupportedOS OS { get; }
    }

    public interface IAMPInstanceInfo
    {
        string InstanceName { get; }
        Guid InstanceId { get; }
    }

    public interface IApplicationWrapper
    {
        string BaseDirectory { get; }
    }

    public interface IQuiescable
    {
        void Quiesce();
        void DeQuiesce();
    }

    public interface IConfigSerializer
    {
        T Load<T>(string Name, bool CreateIfMissing) where T : new();
    }

    public interface IFeatureManager
    {
        void RegisterFeature(object Feature);
        T RequestFeature<T>() where T : class;
    }

    public interface IPluginMessagePusher
    {
    }
}
