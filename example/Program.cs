// The host's part and no more: creates SnmpManagementProcessor, gives each setting its
// [DefaultValue] overridden by Name=Value arguments, sets up the processor value store, runs the
// processor until Enter or end of input, then cancels it and prints the prompts it returned.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using BRARETIA.SNMPToEWS;
using Mongoose.Common;
using Mongoose.Common.Data;

static class Program
{
    static void Main(string[] args)
    {
        var processor = new SnmpManagementProcessor();
        foreach (var property in typeof(SnmpManagementProcessor).GetProperties())
        {
            var defaultValue = property.GetCustomAttribute<DefaultValueAttribute>();
            if (defaultValue != null) property.SetValue(processor, defaultValue.Value);
        }
        foreach (var arg in args)
        {
            var property = typeof(SnmpManagementProcessor).GetProperty(arg.Substring(0, arg.IndexOf('=')));
            property.SetValue(processor, Convert.ChangeType(arg.Substring(arg.IndexOf('=') + 1), property.PropertyType));
        }
        MongooseObjectFactory.Current.SetInstance<IProcessorValueDataSource>(new FileProcessorValueDataSource("processor-values.json"));

        IEnumerable<Prompt> prompts = null;
        var run = new Thread(() => prompts = processor.Execute());
        run.Start();
        Console.ReadLine();
        processor.Cancel();
        run.Join();
        foreach (var prompt in prompts) Console.WriteLine(prompt);
    }
}
