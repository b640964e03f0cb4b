// The start: does the DCF core's part for the Storage Diagnostics plug-in and nothing more.
// Usage: dotnet run --project example -- TYPE [ITEM_IDS|all] [SUBTEST_KEY ...]
using System.Reflection;

using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;

// Single throws unless exactly one type in this assembly carries [Plugin], so a second plug-in
// class here would stop the start.
var pluginType = typeof(StorageDiagnosticInfo).Assembly.GetTypes().Single(type => type.GetCustomAttribute<PluginAttribute>() != null);
// The plug-in needs a constructor taking one agent, since CreateInstance picks the constructor by
// the argument types.
var plugin = (BaseDiagnosticPlugin)Activator.CreateInstance(pluginType, new Agent())!;

var itemIds = plugin.GetItemIds(StorageDiagnosticInfo.Guid);
foreach (var itemId in itemIds)
{
    var diagnosticTypes = plugin.GetSupportedDiagnosticTypes(itemId).Select(diagnosticType => $"{diagnosticType} ({Convert.ToInt32(diagnosticType)})");
    Console.WriteLine($"{itemId}: {string.Join(", ", diagnosticTypes)}");
}

try
{
    var arguments = new StorageDiagnosticArguments
    {
        DiagnosticType = (int)Enum.Parse<StorageDiagnosticType>(args.FirstOrDefault() ?? string.Empty),
        DiagConsumer = "example",
        SubTests = args.Skip(2).Select(key => new SubTestInfo { Key = key }).ToList()
    };
    // The second argument is a comma list such as "Disk_0,Disk_RAID2"; "all" or no second argument
    // runs every listed id.
    var runItemIds = args.Length > 1 && args[1] != "all" ? args[1].Split(',').ToList() : itemIds;
    var results = await plugin.RunDiagnosticAsync<StorageDiagnosticResult>(runItemIds, arguments, new ConsoleProgress(), CancellationToken.None);
    foreach (var item in results)
    {
        Console.WriteLine($"Result {item.ItemId}: {item.Data.DiagnosticType} {item.Data.OverallResult.ResultString} passed={item.Data.OverallResult.Result}");
    }
}
catch (ArgumentException exception)
{
    Console.WriteLine($"Run refused: {exception.Message}");
}

// Data is collected whether or not the run was refused.
foreach (var data in plugin.CollectData(CancellationToken.None))
{
    Console.WriteLine($"Data {data.ItemId}: {string.Join(", ", data.Values.Select(value => $"{value.Key}={value.Value}"))}");
}

/// <summary>The agent that the DCF core hands to the plug-ins it creates.</summary>
sealed class Agent : IAgent
{
}

/// <summary>Prints each progress update as it comes.</summary>
sealed class ConsoleProgress : IProgress<ProgressUpdate>
{
    public void Report(ProgressUpdate update)
    {
        Console.WriteLine($"{update.OverallProgress,3}% {update.DeviceId} {update.TestName} [{update.TestKey}] {update.Progress}% {update.ResultKey} {update.ErrorCodeDescription}{(update.IsDiagnosticCompleted ? " completed" : string.Empty)}");
    }
}
