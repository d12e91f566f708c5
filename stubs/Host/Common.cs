// Stand-in for the processor host's common libraries (SxL.Common, Mongoose.Common*, Mongoose.Process).
// Written from this project's callers: a plain host that lets the processor run, log to the
// console and keep its processor values in a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Mongoose.Common;
using Mongoose.Common.Data;

namespace SxL.Common
{
    public static class Logger
    {
        static void Write(string level, string text) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {text}");
        public static void LogInfo(string text) => Write("INFO ", text);
        public static void LogInfo(string format, params object[] args) => Write("INFO ", string.Format(format, args));
        public static void LogError(string text) => Write("ERROR", text);
        public static void LogError(string format, params object[] args) => Write("ERROR", string.Format(format, args));
        public static void LogError(LogCategory category, string text) => Write("ERROR", $"[{category}] {text}");
        public static void LogDebug(LogCategory category, string text) => Write("DEBUG", $"[{category}] {text}");
    }

    public static class ObjectExtensions
    {
        public static string ToJSON(this object value) => new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value);
    }
}

namespace Mongoose.Common
{
    public enum LogCategory { Processor, Testing }

    public static class LogCategoryExtensions
    {
        public static void LogError(this LogCategory category, string format, params object[] args) =>
            SxL.Common.Logger.LogError(category, args.Length == 0 ? format : string.Format(format, args));
    }

    public enum PromptSeverity { MayContinue, MayNotContinue }

    public class Prompt
    {
        public string Message { get; set; }
        public PromptSeverity Severity { get; set; }
        public override string ToString() => $"{Severity}: {Message}";
    }

    /// <summary>Instances the host hands to processors, set up by the host before it runs them.</summary>
    public class MongooseObjectFactory
    {
        public static MongooseObjectFactory Current { get; } = new MongooseObjectFactory();
        readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();
        public void SetInstance<T>(T instance) { lock (instances) instances[typeof(T)] = instance; }
        public T GetInstance<T>() { lock (instances) return instances.TryGetValue(typeof(T), out var o) ? (T)o : default(T); }
    }
}

namespace Mongoose.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigurationDefaultsAttribute : Attribute
    {
        public ConfigurationDefaultsAttribute(string name, string description) { Name = name; Description = description; }
        public string Name { get; }
        public string Description { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string text) { Text = text; }
        public string Text { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class EncryptedStringAttribute : Attribute { }
}

namespace Mongoose.Common.Data
{
    public class ProcessorValue
    {
        public string Key { get; set; }
        public string Group { get; set; }
        public string Aggregate { get; set; }
        public string Value { get; set; }
    }

    public interface IProcessorValueDataSource
    {
        IEnumerable<ProcessorValue> Items { get; }
        void Add(ProcessorValue value);
        void Save();
    }

    /// <summary>Processor values kept in a JSON file, so they survive a restart of the program.</summary>
    public class FileProcessorValueDataSource : IProcessorValueDataSource
    {
        readonly string path;
        readonly List<ProcessorValue> items;
        public FileProcessorValueDataSource(string path)
        {
            this.path = path;
            items = File.Exists(path) ? new JavaScriptSerializer().Deserialize<List<ProcessorValue>>(File.ReadAllText(path)) : new List<ProcessorValue>();
        }
        public IEnumerable<ProcessorValue> Items { get { lock (items) return items.ToList(); } }
        public void Add(ProcessorValue value) { lock (items) items.Add(value); }
        public void Save() { lock (items) File.WriteAllText(path, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(items)); }
    }
}

namespace Mongoose.Common.Data.Licensing
{
    public class ExtensionLicense { }
}

namespace Mongoose.Process
{
    public interface ILongRunningProcess { }

    /// <summary>Base of a processor: the host calls Execute and may Cancel it from another thread.</summary>
    public abstract class Processor
    {
        readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        public IProcessorValueDataSource ProcessorValueSource { get; set; }
        protected abstract IEnumerable<Prompt> Execute_Subclass();

        public IEnumerable<Prompt> Execute()
        {
            ProcessorValueSource = ProcessorValueSource ?? MongooseObjectFactory.Current.GetInstance<IProcessorValueDataSource>();
            try { return Execute_Subclass().ToList(); }
            catch (OperationCanceledException) { return new List<Prompt> { new Prompt { Message = "Cancelled", Severity = PromptSeverity.MayContinue } }; }
        }

        public void Cancel() => cancellation.Cancel();
        public bool IsCancellationRequested => cancellation.IsCancellationRequested;
        protected void CheckCancellationToken() => cancellation.Token.ThrowIfCancellationRequested();

        /// <summary>Waits up to the given time and returns early once cancellation is requested.</summary>
        protected bool NoBusyWait(int milliseconds, bool returnOnCancel) => cancellation.Token.WaitHandle.WaitOne(milliseconds);
    }
}
