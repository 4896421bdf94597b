/*
 * Stand-in for the server-management panel that loads the plug-in: creates PluginMain with the
 * services, calls Init and PostInit, prints the plug-in's scheduleable events, and runs an API
 * method or a scheduled task from a typed command.
 */
using LocalFileBackupPlugin;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Host
{
    public class Panel
    {
        /// <summary>A command of this prefix names a scheduled task of PluginMain, not an API method.</summary>
        public const string TaskPrefix = "task:";

        public RunningTasksManager Tasks { get; } = new RunningTasksManager();
        public FeatureManager Features { get; } = new FeatureManager();
        public VirtualDirectoryService Directories { get; } = new VirtualDirectoryService();
        public PluginMain Plugin { get; }
        public WebMethodsBase Methods { get; }

        public Panel(string instanceFolder, string applicationFolder)
        {
            var log = new ConsoleLogger();
            Features.RegisterFeature(Directories);
            Plugin = new PluginMain(log, new JsonConfigSerializer(instanceFolder), new PlatformInfo(), Tasks, Features,
                new ApplicationWrapper(applicationFolder, log), new MessagePusher(), new InstanceInfo(instanceFolder));

            foreach (var evt in typeof(PluginMain).GetEvents().Where(e => e.IsDefined(typeof(ScheduleableEventAttribute))))
            {
                EventHandler<BackupActionCompleteEventArgs> print = (sender, e) => Console.WriteLine(
                    $"Event {evt.Name}: Id={e.Id} Filename={e.Filename} WasCreatedAutomatically={e.WasCreatedAutomatically} Reason={e.Reason}");
                evt.AddEventHandler(Plugin, print);
            }

            Plugin.Init(out var methods);
            Methods = methods;
            Plugin.PostInit();
        }

        /// <summary>Runs one command line and returns what to print, or null for a blank line.</summary>
        public async Task<string> Run(string line)
        {
            var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)")
                             .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            if (words.Count == 0) return null;

            var name = words[0];
            var isTask = name.StartsWith(TaskPrefix);
            object target = isTask ? Plugin : Methods;
            var method = target.GetType().GetMethods().FirstOrDefault(m =>
                m.Name == (isTask ? name.Substring(TaskPrefix.Length) : name) &&
                m.IsDefined(isTask ? typeof(ScheduleableTaskAttribute) : typeof(JSONMethodAttribute)));
            if (method == null) return $"Unknown method {name}";

            var parameters = method.GetParameters();
            if (words.Count - 1 > parameters.Length) return $"{name} takes at most {parameters.Length} arguments";

            var args = new object[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                if (i + 1 >= words.Count)
                {
                    if (!parameter.HasDefaultValue) return $"Missing argument {parameter.Name} ({parameter.ParameterType.Name})";
                    args[i] = parameter.DefaultValue;
                    continue;
                }

                try
                {
                    args[i] = parameter.ParameterType == typeof(TriggerInfo)
                        ? new TriggerInfo {Description = words[i + 1]}
                        : TypeDescriptor.GetConverter(parameter.ParameterType).ConvertFromInvariantString(words[i + 1]);
                }
                catch (Exception ex)
                {
                    return $"Bad argument {parameter.Name} ({parameter.ParameterType.Name}): {ex.Message}";
                }
            }

            object result;
            try
            {
                result = method.Invoke(target, args);
                if (result is RunningTask task)
                {
                    await task.Work;
                    result = new {task.State, task.Reason};
                }
                else if (result is Task<ActionResult> pending)
                {
                    result = await pending;
                }
            }
            catch (Exception ex)
            {
                return $"{name} failed: {(ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message}";
            }

            return method.ReturnType == typeof(void)
                ? "Done"
                : JsonConvert.SerializeObject(result, Formatting.Indented, new StringEnumConverter());
        }
    }
}
