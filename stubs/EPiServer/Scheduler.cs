// Stand-in for the CMS host's scheduler (EPiServer.BaseLibrary.Scheduling, EPiServer.Scheduler), written from the
// add-on's calls: job bases with Execute/Stop/status, the [ScheduledPlugIn] job list and a runner.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Localization;
using EPiServer.PlugIn;
using EPiServer.ServiceLocation;

namespace EPiServer.BaseLibrary.Scheduling
{
    public abstract class JobBase
    {
        public bool IsStoppable { get; protected set; }

        public abstract string Execute();

        /// <summary>A job that cannot stop ignores the request.</summary>
        public virtual void Stop() { }

        /// <summary>The CMS shows the message as the running job's status; nothing in the in-memory host shows it.</summary>
        protected void OnStatusChanged(string statusMessage) { }
    }
}

namespace EPiServer.Scheduler
{
    using EPiServer.BaseLibrary.Scheduling;

    public abstract class ScheduledJobBase : JobBase { }

    public class ScheduledJob
    {
        public ScheduledJob(Type type, ScheduledPlugInAttribute attribute)
        {
            Type = type;
            Attribute = attribute;
        }

        public Type Type { get; private set; }
        public ScheduledPlugInAttribute Attribute { get; private set; }

        /// <summary>The display name, localized through the plug-in's LanguagePath + "/displayname" when that text exists.</summary>
        public string Name
        {
            get
            {
                var fallback = Attribute.DisplayName ?? Type.Name;
                return string.IsNullOrEmpty(Attribute.LanguagePath) ? fallback : LocalizationService.Current.GetString(Attribute.LanguagePath.TrimEnd('/') + "/displayname", fallback);
            }
        }

        public bool IsRunning { get; internal set; }
        public string LastExecutionMessage { get; internal set; }
        public bool HasLastExecutionFailed { get; internal set; }
    }

    /// <summary>The classes with [ScheduledPlugIn] in the scanned assemblies.</summary>
    public class ScheduledJobRepository
    {
        readonly List<ScheduledJob> _jobs;

        public ScheduledJobRepository(IEnumerable<Assembly> assemblies)
        {
            _jobs = assemblies.SelectMany(InitializationEngine.LoadableTypes)
                .Where(t => t.IsClass && !t.IsAbstract && typeof(JobBase).IsAssignableFrom(t) && t.IsDefined(typeof(ScheduledPlugInAttribute), false))
                .Select(t => new ScheduledJob(t, (ScheduledPlugInAttribute)t.GetCustomAttributes(typeof(ScheduledPlugInAttribute), false)[0]))
                .ToList();
        }

        public IEnumerable<ScheduledJob> List() { return _jobs.ToList(); }

        public ScheduledJob Get(Type jobType) { return _jobs.FirstOrDefault(j => j.Type == jobType); }

        public ScheduledJob Get(string name)
        {
            return _jobs.FirstOrDefault(j => string.Equals(j.Name, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(j.Attribute.DisplayName, name, StringComparison.OrdinalIgnoreCase) || j.Type.Name == name);
        }
    }

    /// <summary>Runs a job: Execute's return value is the message, a thrown exception marks the run failed.</summary>
    public class ScheduledJobExecutor
    {
        public string Run(ScheduledJob job)
        {
            var instance = (JobBase)ServiceLocator.Current.GetInstance(job.Type);
            lock (job)
            {
                if (job.IsRunning) throw new InvalidOperationException("Job '" + job.Name + "' is already running");
                job.IsRunning = true;
            }
            try
            {
                job.LastExecutionMessage = instance.Execute();
                job.HasLastExecutionFailed = false;
            }
            catch (Exception ex)
            {
                job.LastExecutionMessage = ex.Message;
                job.HasLastExecutionFailed = true;
            }
            finally
            {
                lock (job) job.IsRunning = false;
            }
            return job.LastExecutionMessage;
        }
    }
}
