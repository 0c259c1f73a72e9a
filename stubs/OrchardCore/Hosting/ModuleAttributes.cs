// Stand-in for Orchard Core's module and feature attributes (OrchardCore.Modules, OrchardCore.Modules.Manifest): how a module, its features and its startups are declared.
namespace OrchardCore.Modules
{
    /// <summary>Binds a startup class to the feature with this id.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class FeatureAttribute(string featureName) : Attribute
    {
        public string FeatureName { get; } = featureName;
    }
}

namespace OrchardCore.Modules.Manifest
{
    /// <summary>A feature of the module that carries it.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class FeatureAttribute : Attribute
    {
        public string Id { get; set; } = string.Empty;

        public string? Name { get; set; }

        public string? Description { get; set; }

        public string[] Dependencies { get; set; } = [];
    }

    /// <summary>Marks an assembly as an Orchard module; its Id is also its main feature.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class ModuleAttribute : FeatureAttribute
    {
    }
}
