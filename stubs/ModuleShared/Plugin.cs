/*
 * Stand-in for the host panel's SDK (ModuleShared), which no registry serves: the base classes a
 * plug-in derives from and the markers the panel finds its API methods, scheduled tasks, events
 * and settings by. The markers carry the panel's display metadata, which this stand-in has no UI
 * for, so they keep none of it.
 */
using System;
using System.Collections.Generic;

namespace ModuleShared
{
    public abstract class AMPPlugin
    {
        public abstract bool HasFrontendContent { get; }
        public abstract IEnumerable<SettingStore> SettingStores { get; }
        public abstract void Init(out WebMethodsBase APIMethods);
        public abstract void PostInit();
    }

    public abstract class SettingStore
    {
    }

    public abstract class SettingSectionStore
    {
    }

    public abstract class WebMethodsBase
    {
    }

    public class TriggerInfo
    {
        public string Description { get; set; }
    }

    public class AMPSession
    {
        /// <summary>The session of the API call being served; none in a host without sign-in.</summary>
        public static AMPSession Current { get; }
        public string Username { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ScheduleableTaskAttribute : Attribute
    {
        public ScheduleableTaskAttribute(string Description) { }
    }

    [AttributeUsage(AttributeTargets.Event)]
    public class ScheduleableEventAttribute : Attribute
    {
        public ScheduleableEventAttribute(string Description) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class JSONMethodAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RequiresPermissionsAttribute : Attribute
    {
        public RequiresPermissionsAttribute(object Permission) { }
    }

    [AttributeUsage(AttributeTargets.Enum)]
    public class PermissionNodeNameAttribute : Attribute
    {
        public PermissionNodeNameAttribute(string Name) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class StoreEncryptedAttribute : Attribute
    {
        public StoreEncryptedAttribute(bool Encrypted) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class EnumDisplayNameAttribute : Attribute
    {
        public EnumDisplayNameAttribute(string Name) { }
        public EnumDisplayNameAttribute(string Name, string Description, string Hint) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class WebSettingAttribute : Attribute
    {
        public WebSettingAttribute(string Name, string Description, bool Hidden, string Category, string InputType, string Placeholder,
            bool RequiresRestart, string Pattern, string Suffix, string Prefix, object Options, int Order) { }
    }
}
