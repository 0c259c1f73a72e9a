// Stand-in for Orchard Core's part activation and part handler lookup (OrchardCore.ContentManagement, .Handlers): maps part names to the part classes and part handlers known to the host.
using OrchardCore.ContentManagement.Handlers;

namespace OrchardCore.ContentManagement
{
    /// <summary>Creates instances of the class registered for a part name.</summary>
    public interface ITypeActivator<out T>
    {
        Type Type { get; }

        T CreateInstance();
    }

    /// <summary>Finds the activator for a part name; unknown names get the base type.</summary>
    public interface ITypeActivatorFactory<T>
    {
        ITypeActivator<T> GetTypeActivator(string partName);
    }

    internal sealed class ContentPartActivatorFactory : ITypeActivatorFactory<ContentPart>
    {
        private static readonly Dictionary<string, Type> PartTypes = typeof(ContentPart).Assembly.GetTypes()
            .Where(type => type.IsSubclassOf(typeof(ContentPart)) && !type.IsAbstract)
            .ToDictionary(type => type.Name, StringComparer.Ordinal);

        public ITypeActivator<ContentPart> GetTypeActivator(string partName) =>
            new Activator(PartTypes.GetValueOrDefault(partName) ?? typeof(ContentPart));

        private sealed class Activator(Type type) : ITypeActivator<ContentPart>
        {
            public Type Type { get; } = type;

            public ContentPart CreateInstance() => (ContentPart)System.Activator.CreateInstance(Type)!;
        }
    }
}

namespace OrchardCore.ContentManagement.Handlers
{
    /// <summary>Finds the registered part handlers whose part class is named <c>partName</c>.</summary>
    internal sealed class ContentPartHandlerResolver(IEnumerable<IContentPartHandler> handlers) : IContentPartHandlerResolver
    {
        public IList<IContentPartHandler> GetHandlers(string partName) =>
            handlers.Where(handler => PartName(handler.GetType()) == partName).ToList();

        private static string? PartName(Type? type)
        {
            for (; type is not null; type = type.BaseType)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ContentPartHandler<>))
                {
                    return type.GetGenericArguments()[0].Name;
                }
            }

            return null;
        }
    }
}
