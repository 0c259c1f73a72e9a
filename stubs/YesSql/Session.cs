// Stand-in for YesSql (YesSql, YesSql.Indexes, YesSql.Services): an in-memory document store with a scoped session and index queries evaluated with LINQ.
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text.Json;
using YesSql.Indexes;

namespace YesSql
{
    /// <summary>A unit of work over the document store: saves and deletes become visible to others on commit.</summary>
    public interface ISession : IAsyncDisposable, IDisposable
    {
        void Save(object obj);

        Task SaveAsync(object obj);

        void Delete(object obj);

        /// <summary>Stops tracking the object: a later save stores it as a new document unless it carries an id.</summary>
        void Detach(object obj);

        /// <summary>Queries documents of type <typeparamref name="T"/> through their <typeparamref name="TIndex"/> rows.</summary>
        IQuery<T, TIndex> Query<T, TIndex>() where T : class where TIndex : MapIndex;

        IQueryIndex<TIndex> QueryIndex<TIndex>() where TIndex : MapIndex;

        IQueryIndex<TIndex> QueryIndex<TIndex>(Expression<Func<TIndex, bool>> predicate) where TIndex : MapIndex;

        Task SaveChangesAsync();

        /// <summary>Drops the pending changes; nothing more is committed by this session.</summary>
        Task CancelAsync();
    }

    public interface IQuery<T> where T : class
    {
        IQuery<T> Take(int count);

        Task<T?> FirstOrDefaultAsync();

        Task<IEnumerable<T>> ListAsync();
    }

    public interface IQuery<T, TIndex> : IQuery<T> where T : class where TIndex : MapIndex
    {
        IQuery<T, TIndex> Where(Expression<Func<TIndex, bool>> predicate);

        IQuery<T, TIndex> OrderBy(Expression<Func<TIndex, object?>> keySelector);
    }

    public interface IQueryIndex<TIndex> where TIndex : MapIndex
    {
        IQueryIndex<TIndex> Where(Expression<Func<TIndex, bool>> predicate);

        IQueryIndex<TIndex> OrderBy(Expression<Func<TIndex, object?>> keySelector);

        IQueryIndex<TIndex> OrderByDescending(Expression<Func<TIndex, object?>> keySelector);

        IQueryIndex<TIndex> Skip(int count);

        IQueryIndex<TIndex> Take(int count);

        Task<TIndex?> FirstOrDefaultAsync();

        Task<IEnumerable<TIndex>> ListAsync(CancellationToken cancellationToken = default);

        Task<int> CountAsync(CancellationToken cancellationToken = default);
    }

    public static class QueryExtensions
    {
        /// <summary>True when the value is one of <paramref name="values"/> (SQL <c>IN</c>).</summary>
        public static bool IsIn(this string value, IEnumerable<string> values) => values.Contains(value);
    }

    /// <summary>The documents of the application, kept in memory as JSON, one entry per document id.</summary>
    internal sealed class Store(IEnumerable<IIndexProvider> indexProviders)
    {
        private long _lastId;

        /// <summary>
        /// Documents live only in this process's memory and are lost when it stops, unlike YesSql,
        /// which keeps them in a SQL database.
        /// </summary>
        internal ConcurrentDictionary<long, StoredDocument> Documents { get; } = new();

        internal IReadOnlyList<IIndexProvider> IndexProviders { get; } = indexProviders.ToArray();

        internal long NewId() => Interlocked.Increment(ref _lastId);
    }

    internal sealed record StoredDocument(Type Type, string Json);

    internal sealed class Session : ISession
    {
        private readonly Store store;
        private readonly Dictionary<long, object> _identityMap = [];
        private readonly Dictionary<object, long> _ids = new(ReferenceEqualityComparer.Instance);
        private readonly HashSet<long> _saved = [];
        private readonly HashSet<long> _deleted = [];
        private bool _cancelled;

        /// <summary>In a request, the changes are also committed just before the response starts, so the next request sees them.</summary>
        public Session(Store store, Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor)
        {
            this.store = store;
            httpContextAccessor.HttpContext?.Response.OnStarting(SaveChangesAsync);
        }

        public void Save(object obj)
        {
            if (_cancelled)
            {
                return;
            }

            var id = GetOrAssignId(obj);
            _deleted.Remove(id);
            _saved.Add(id);
        }

        public Task SaveAsync(object obj)
        {
            Save(obj);
            return Task.CompletedTask;
        }

        public void Delete(object obj)
        {
            if (_cancelled || !_ids.TryGetValue(obj, out var id))
            {
                return;
            }

            _saved.Remove(id);
            _deleted.Add(id);
        }

        public void Detach(object obj)
        {
            if (_ids.Remove(obj, out var id))
            {
                _identityMap.Remove(id);
                _saved.Remove(id);
            }
        }

        public IQuery<T, TIndex> Query<T, TIndex>() where T : class where TIndex : MapIndex => new DocumentQuery<T, TIndex>(this);

        public IQueryIndex<TIndex> QueryIndex<TIndex>() where TIndex : MapIndex => new IndexQuery<TIndex>(this);

        public IQueryIndex<TIndex> QueryIndex<TIndex>(Expression<Func<TIndex, bool>> predicate) where TIndex : MapIndex =>
            new IndexQuery<TIndex>(this).Where(predicate);

        public Task SaveChangesAsync()
        {
            if (_cancelled)
            {
                return Task.CompletedTask;
            }

            foreach (var id in _saved)
            {
                var obj = _identityMap[id];
                store.Documents[id] = new StoredDocument(obj.GetType(), JsonSerializer.Serialize(obj, obj.GetType(), JOptions.Default));
            }

            foreach (var id in _deleted)
            {
                store.Documents.TryRemove(id, out _);
            }

            _saved.Clear();
            _deleted.Clear();
            return Task.CompletedTask;
        }

        public Task CancelAsync()
        {
            _cancelled = true;
            _saved.Clear();
            _deleted.Clear();
            _identityMap.Clear();
            _ids.Clear();
            return Task.CompletedTask;
        }

        public void Dispose() => SaveChangesAsync().GetAwaiter().GetResult();

        public async ValueTask DisposeAsync() => await SaveChangesAsync();

        /// <summary>The documents this session sees: committed ones overlaid with its own pending changes.</summary>
        internal IEnumerable<(long Id, object Document)> GetDocuments(Type type)
        {
            var ids = store.Documents.Keys.Concat(_saved).Except(_deleted).Distinct().Order();
            foreach (var id in ids)
            {
                var document = Load(id);
                if (document is not null && type.IsInstanceOfType(document))
                {
                    yield return (id, document);
                }
            }
        }

        /// <summary>The index rows of each document this session sees.</summary>
        internal IEnumerable<(TIndex Row, long Id)> GetIndexRows<TIndex>()
        {
            foreach (var (id, document) in GetDocuments(typeof(object)))
            {
                // Index rows are mapped again from every visible document on each query, so they
                // follow a tracked document's current state; YesSql instead writes index rows to
                // tables when a saved document is flushed.
                foreach (var row in store.IndexProviders.SelectMany(provider => provider.Map(document)).OfType<TIndex>())
                {
                    if (row is MapIndex mapIndex)
                    {
                        mapIndex.DocumentId = id;
                    }

                    yield return (row, id);
                }
            }
        }

        internal object? Load(long id)
        {
            if (_identityMap.TryGetValue(id, out var tracked))
            {
                return tracked;
            }

            if (!store.Documents.TryGetValue(id, out var stored))
            {
                return null;
            }

            var document = JsonSerializer.Deserialize(stored.Json, stored.Type, JOptions.Default)!;
            Track(document, id);
            return document;
        }

        private long GetOrAssignId(object obj)
        {
            if (_ids.TryGetValue(obj, out var id))
            {
                return id;
            }

            var idProperty = obj.GetType().GetProperty("Id");
            var current = idProperty?.GetValue(obj) is { } value ? Convert.ToInt64(value) : 0;
            id = current > 0 ? current : store.NewId();
            if (current <= 0 && idProperty is { CanWrite: true })
            {
                idProperty.SetValue(obj, Convert.ChangeType(id, idProperty.PropertyType));
            }

            Track(obj, id);
            return id;
        }

        private void Track(object document, long id)
        {
            var idProperty = document.GetType().GetProperty("Id");
            if (idProperty is { CanWrite: true })
            {
                idProperty.SetValue(document, Convert.ChangeType(id, idProperty.PropertyType));
            }

            if (_identityMap.Remove(id, out var previous))
            {
                _ids.Remove(previous);
            }

            _identityMap[id] = document;
            _ids[document] = id;
        }
    }

    /// <summary>Evaluates predicates and orderings in memory; a predicate that meets a null value is false, as in SQL.</summary>
    internal static class QueryEvaluation
    {
        /// <summary>Compiles a predicate with string Contains/StartsWith/EndsWith ignoring case, as SQL LIKE does.</summary>
        public static Func<TIndex, bool> Compile<TIndex>(Expression<Func<TIndex, bool>> predicate) =>
            ((Expression<Func<TIndex, bool>>)new LikeVisitor().Visit(predicate)).Compile();

        private sealed class LikeVisitor : ExpressionVisitor
        {
            protected override Expression VisitMethodCall(MethodCallExpression node)
            {
                if (node.Method.DeclaringType == typeof(string) && node.Object is not null && node.Arguments.Count == 1
                    && node.Arguments[0].Type == typeof(string) && node.Method.Name is "Contains" or "StartsWith" or "EndsWith")
                {
                    var method = typeof(string).GetMethod(node.Method.Name, [typeof(string), typeof(StringComparison)])!;
                    // Case is ignored here every time, whereas YesSql translates these calls to
                    // SQL LIKE, where the database's collation decides whether case matters.
                    return Expression.Call(Visit(node.Object), method, Visit(node.Arguments[0]), Expression.Constant(StringComparison.OrdinalIgnoreCase));
                }

                return base.VisitMethodCall(node);
            }
        }

        public static bool Matches<TIndex>(TIndex row, IEnumerable<Func<TIndex, bool>> predicates) =>
            predicates.All(predicate =>
            {
                try
                {
                    return predicate(row);
                }
                catch (NullReferenceException)
                {
                    return false;
                }
            });

        public static IEnumerable<TItem> Order<TItem, TIndex>(IEnumerable<TItem> items, Func<TItem, TIndex> row,
            (Func<TIndex, object?> Key, bool Descending)? ordering)
        {
            if (ordering is not { } order)
            {
                return items;
            }

            var comparer = Comparer<object?>.Create(CompareKeys);
            return order.Descending
                ? items.OrderByDescending(item => order.Key(row(item)), comparer)
                : items.OrderBy(item => order.Key(row(item)), comparer);
        }

        private static int CompareKeys(object? left, object? right) => (left, right) switch
        {
            (null, null) => 0,
            (null, _) => -1,
            (_, null) => 1,
            (string a, string b) => StringComparer.OrdinalIgnoreCase.Compare(a, b),
            _ => Comparer<object>.Default.Compare(left, right),
        };
    }

    internal sealed class IndexQuery<TIndex>(Session session) : IQueryIndex<TIndex> where TIndex : MapIndex
    {
        private readonly List<Func<TIndex, bool>> _predicates = [];
        private (Func<TIndex, object?> Key, bool Descending)? _ordering;
        private int _skip;
        private int? _take;

        public IQueryIndex<TIndex> Where(Expression<Func<TIndex, bool>> predicate)
        {
            _predicates.Add(QueryEvaluation.Compile(predicate));
            return this;
        }

        public IQueryIndex<TIndex> OrderBy(Expression<Func<TIndex, object?>> keySelector) => Sort(keySelector, false);

        public IQueryIndex<TIndex> OrderByDescending(Expression<Func<TIndex, object?>> keySelector) => Sort(keySelector, true);

        public IQueryIndex<TIndex> Skip(int count)
        {
            _skip = count;
            return this;
        }

        public IQueryIndex<TIndex> Take(int count)
        {
            _take = count;
            return this;
        }

        public async Task<TIndex?> FirstOrDefaultAsync() => (await ListAsync()).FirstOrDefault();

        public Task<IEnumerable<TIndex>> ListAsync(CancellationToken cancellationToken = default)
        {
            var rows = QueryEvaluation.Order(Filter(), row => row, _ordering).Skip(_skip);
            return Task.FromResult<IEnumerable<TIndex>>((_take is { } take ? rows.Take(take) : rows).ToArray());
        }

        public Task<int> CountAsync(CancellationToken cancellationToken = default) => Task.FromResult(Filter().Count());

        private IEnumerable<TIndex> Filter() =>
            session.GetIndexRows<TIndex>().Select(entry => entry.Row).Where(row => QueryEvaluation.Matches(row, _predicates));

        private IndexQuery<TIndex> Sort(Expression<Func<TIndex, object?>> keySelector, bool descending)
        {
            _ordering = (keySelector.Compile(), descending);
            return this;
        }
    }

    internal sealed class DocumentQuery<T, TIndex>(Session session) : IQuery<T, TIndex> where T : class where TIndex : MapIndex
    {
        private readonly List<Func<TIndex, bool>> _predicates = [];
        private (Func<TIndex, object?> Key, bool Descending)? _ordering;
        private int? _take;

        public IQuery<T, TIndex> Where(Expression<Func<TIndex, bool>> predicate)
        {
            _predicates.Add(QueryEvaluation.Compile(predicate));
            return this;
        }

        public IQuery<T, TIndex> OrderBy(Expression<Func<TIndex, object?>> keySelector) => Sort(keySelector, false);

        public IQuery<T> Take(int count)
        {
            _take = count;
            return this;
        }

        public async Task<T?> FirstOrDefaultAsync() => (await ListAsync()).FirstOrDefault();

        public Task<IEnumerable<T>> ListAsync()
        {
            var ids = Ids();
            var documents = (_take is { } take ? ids.Take(take) : ids).Select(id => (T)session.Load(id)!).ToArray();
            return Task.FromResult<IEnumerable<T>>(documents);
        }

        private IEnumerable<long> Ids()
        {
            var documentIds = session.GetDocuments(typeof(T)).Select(entry => entry.Id).ToHashSet();
            var rows = session.GetIndexRows<TIndex>()
                .Where(entry => documentIds.Contains(entry.Id) && QueryEvaluation.Matches(entry.Row, _predicates));
            return QueryEvaluation.Order(rows, entry => entry.Row, _ordering).Select(entry => entry.Id).Distinct();
        }

        private DocumentQuery<T, TIndex> Sort(Expression<Func<TIndex, object?>> keySelector, bool descending)
        {
            _ordering = (keySelector.Compile(), descending);
            return this;
        }
    }
}

namespace YesSql.Indexes
{
    /// <summary>An index row mapped from one document.</summary>
    public abstract class MapIndex
    {
        /// <summary>The id of the document the row was mapped from.</summary>
        public long DocumentId { get; set; }
    }

    /// <summary>Maps a stored document to its index rows.</summary>
    internal interface IIndexProvider
    {
        IEnumerable<object> Map(object document);
    }
}

namespace YesSql.Services
{
    public static class QueryExtensionsIndex
    {
        /// <summary>True when the value is one of <paramref name="values"/> (SQL <c>IN</c>).</summary>
        public static bool IsIn<T>(this T value, IEnumerable<T> values) => values.Contains(value);
    }
}
