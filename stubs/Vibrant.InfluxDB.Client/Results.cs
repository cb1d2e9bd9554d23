// Stand-in for Vibrant.InfluxDB.Client (not served): the shapes of query results, whole and chunked.
using Vibrant.InfluxDB.Client.Rows;

namespace Vibrant.InfluxDB.Client
{
    public class InfluxResultSet<TInfluxRow>
    {
        public List<InfluxResult<TInfluxRow>> Results { get; } = new();
    }

    public class InfluxResult<TInfluxRow>
    {
        public List<InfluxSeries<TInfluxRow>> Series { get; } = new();
    }

    public class InfluxSeries<TInfluxRow>
    {
        public string? Name { get; init; }
        public IDictionary<string, object> GroupedTags { get; init; } = new Dictionary<string, object>();
        public List<TInfluxRow> Rows { get; } = new();
    }

    public class InfluxChunk<TInfluxRow>
    {
        internal InfluxChunk(List<TInfluxRow> rows) { Rows = rows; }
        public List<TInfluxRow> Rows { get; }
    }

    /// <summary>
    /// Reads a chunked response lazily: each call moves on through the statements, their series
    /// and the series' chunks as the server sends them.
    /// </summary>
    public sealed class InfluxChunkedResultSet<TInfluxRow> : IDisposable where TInfluxRow : DynamicInfluxRow, new()
    {
        private readonly ChunkReader<TInfluxRow> _reader;
        private InfluxChunkedResult<TInfluxRow>? _current;

        internal InfluxChunkedResultSet(ChunkReader<TInfluxRow> reader) { _reader = reader; }

        public async Task<InfluxChunkedResult<TInfluxRow>?> GetNextResultAsync(CancellationToken cancellationToken = default)
        {
            if (_current != null)
                await _reader.SkipWhileAsync(p => p.StatementId == _current.StatementId, cancellationToken);
            var next = await _reader.PeekAsync(cancellationToken);
            return _current = next == null ? null : new InfluxChunkedResult<TInfluxRow>(_reader, next.StatementId, next.Error);
        }

        public void Dispose() => _reader.Dispose();
    }

    public sealed class InfluxChunkedResult<TInfluxRow> where TInfluxRow : DynamicInfluxRow, new()
    {
        private readonly ChunkReader<TInfluxRow> _reader;
        private InfluxChunkedSeries<TInfluxRow>? _current;

        internal InfluxChunkedResult(ChunkReader<TInfluxRow> reader, int statementId, string? error)
        {
            _reader = reader;
            StatementId = statementId;
            ErrorMessage = error;
        }

        internal int StatementId { get; }
        public string? ErrorMessage { get; }
        public bool Succeeded => ErrorMessage == null;

        public async Task<InfluxChunkedSeries<TInfluxRow>?> GetNextSeriesAsync(CancellationToken cancellationToken = default)
        {
            if (_current != null)
                await _reader.SkipWhileAsync(p => p.StatementId == StatementId && p.SeriesKey == _current.Key, cancellationToken);
            var next = await _reader.PeekAsync(cancellationToken);
            if (next == null || next.StatementId != StatementId)
                return _current = null;
            if (next.SeriesKey == null)
            {
                // A statement without series (or a failed one) ends here.
                await _reader.TakeAsync(cancellationToken);
                return _current = null;
            }
            return _current = new InfluxChunkedSeries<TInfluxRow>(_reader, StatementId, next.SeriesKey, next.Name, next.Tags);
        }
    }

    public sealed class InfluxChunkedSeries<TInfluxRow> where TInfluxRow : DynamicInfluxRow, new()
    {
        private readonly ChunkReader<TInfluxRow> _reader;
        private readonly int _statementId;

        internal InfluxChunkedSeries(ChunkReader<TInfluxRow> reader, int statementId, string key, string? name, IDictionary<string, object> tags)
        {
            _reader = reader;
            _statementId = statementId;
            Key = key;
            Name = name;
            GroupedTags = tags;
        }

        internal string Key { get; }
        public string? Name { get; }
        public IDictionary<string, object> GroupedTags { get; }

        public async Task<InfluxChunk<TInfluxRow>?> GetNextChunkAsync(CancellationToken cancellationToken = default)
        {
            var next = await _reader.PeekAsync(cancellationToken);
            if (next == null || next.StatementId != _statementId || next.SeriesKey != Key)
                return null;
            await _reader.TakeAsync(cancellationToken);
            return new InfluxChunk<TInfluxRow>(next.Rows);
        }
    }
}
