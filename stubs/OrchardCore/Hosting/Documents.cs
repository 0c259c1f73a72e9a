// Stand-in for Orchard Core's documents (OrchardCore.Data.Documents, OrchardCore.Documents): one document per type, kept in memory for the app.
using System.Collections.Concurrent;
using System.Text.Json;

namespace OrchardCore.Data.Documents
{
    /// <summary>The base of a stored document.</summary>
    public class Document
    {
    }

    public interface IDocumentStore
    {
        Task CommitAsync();
    }

    /// <summary>The documents of the app; updates wait in a request's <see cref="DocumentStore"/> until it commits.</summary>
    internal sealed class DocumentStorage
    {
        public ConcurrentDictionary<Type, string> Documents { get; } = new();
    }

    internal sealed class DocumentStore(DocumentStorage storage) : IDocumentStore
    {
        private readonly Dictionary<Type, Document> _pending = [];

        public void Update(Type type, Document document) => _pending[type] = document;

        public bool TryGetPending(Type type, out Document? document) => _pending.TryGetValue(type, out document);

        public Task CommitAsync()
        {
            foreach (var (type, document) in _pending)
            {
                storage.Documents[type] = JsonSerializer.Serialize(document, type);
            }

            _pending.Clear();
            return Task.CompletedTask;
        }
    }
}

namespace OrchardCore.Documents
{
    using OrchardCore.Data.Documents;

    public interface IDocumentManager<TDocument> where TDocument : Document, new()
    {
        Task<TDocument> GetOrCreateMutableAsync();

        Task<TDocument> GetOrCreateImmutableAsync();

        Task UpdateAsync(TDocument document);
    }

    /// <summary>Each read answers a fresh copy of the stored document (or of a pending update), or a new one.</summary>
    internal sealed class DocumentManager<TDocument>(DocumentStorage storage, IDocumentStore documentStore) : IDocumentManager<TDocument>
        where TDocument : Document, new()
    {
        private readonly DocumentStore _store = (DocumentStore)documentStore;

        public Task<TDocument> GetOrCreateMutableAsync() => Task.FromResult(Read());

        public Task<TDocument> GetOrCreateImmutableAsync() => Task.FromResult(Read());

        public Task UpdateAsync(TDocument document)
        {
            _store.Update(typeof(TDocument), document);
            return Task.CompletedTask;
        }

        private TDocument Read()
        {
            if (_store.TryGetPending(typeof(TDocument), out var pending))
            {
                return JsonSerializer.Deserialize<TDocument>(JsonSerializer.Serialize((TDocument)pending!))!;
            }

            return storage.Documents.TryGetValue(typeof(TDocument), out var json)
                ? JsonSerializer.Deserialize<TDocument>(json)!
                : new TDocument();
        }
    }
}
