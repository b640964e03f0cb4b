// Stand-in for the DCF core's framework (the host program that loads TechHub plug-ins), which this machine does not have.

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>Marks a class that the DCF core loads as a plug-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute(string id, string name) : Attribute
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string? Version { get; set; }
        public string? Description { get; set; }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>The agent that the DCF core hands to each plug-in it creates.</summary>
    public interface IAgent
    {
    }
}
