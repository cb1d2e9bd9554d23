// Stand-in for Vibrant.InfluxDB.Client (not served): the client members the core calls, talking to
// an InfluxDB 1.x server over its HTTP API (/query and /write) at the address the caller gives.
using System.Globalization;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Vibrant.InfluxDB.Client.Rows;

namespace Vibrant.InfluxDB.Client
{
    /// <summary>
    /// Reads only fill rows derived from DynamicInfluxRow, with each column stored under its name
    /// in Fields, whereas the package also reads into plain classes mapped with its Influx
    /// attributes.
    /// </summary>
    public class InfluxClient : IDisposable
    {
        private readonly HttpClient _http;

        public InfluxClient(Uri endpoint) : this(endpoint, null, null) { }

        public InfluxClient(Uri endpoint, string? username, string? password)
        {
            _http = new HttpClient { BaseAddress = new UriBuilder(endpoint.Scheme, endpoint.Host, endpoint.Port).Uri };
            if (!string.IsNullOrEmpty(username))
                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}")));
        }

        /// <summary>Runs the query and returns every statement's series; a failed statement throws.</summary>
        public async Task<InfluxResultSet<TInfluxRow>> ReadAsync<TInfluxRow>(string db, string query) where TInfluxRow : DynamicInfluxRow, new()
        {
            using var response = await PostQueryAsync(db, query, null, CancellationToken.None);
            var resultSet = new InfluxResultSet<TInfluxRow>();
            foreach (var piece in ChunkReader<TInfluxRow>.Parse(await response.Content.ReadAsStringAsync()))
            {
                if (piece.Error != null)
                    throw new InfluxException(piece.Error);
                while (resultSet.Results.Count <= piece.StatementId)
                    resultSet.Results.Add(new InfluxResult<TInfluxRow>());
                if (piece.SeriesKey == null)
                    continue;
                var result = resultSet.Results[piece.StatementId];
                var series = new InfluxSeries<TInfluxRow> { Name = piece.Name, GroupedTags = piece.Tags };
                series.Rows.AddRange(piece.Rows);
                result.Series.Add(series);
            }
            return resultSet;
        }

        /// <summary>Runs the query with chunked responses; the result set reads them as they come.</summary>
        public async Task<InfluxChunkedResultSet<TInfluxRow>> ReadChunkedAsync<TInfluxRow>(string db, string query, InfluxQueryOptions options, CancellationToken cancellationToken = default) where TInfluxRow : DynamicInfluxRow, new()
        {
            var response = await PostQueryAsync(db, query, options?.ChunkSize ?? 10000, cancellationToken);
            var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            return new InfluxChunkedResultSet<TInfluxRow>(new ChunkReader<TInfluxRow>(response, new StreamReader(stream)));
        }

        /// <summary>Writes the rows as points in line protocol, mapped by the Influx attributes of their properties.</summary>
        public async Task WriteAsync<TInfluxRow>(string db, string measurementName, IEnumerable<TInfluxRow> rows)
        {
            // Only properties that carry an Influx attribute are written, so a DynamicInfluxRow's
            // Fields dictionary is never read and its line goes out with no fields, whereas the
            // package also writes dynamic rows.
            var props = typeof(TInfluxRow).GetProperties();
            var body = new StringBuilder();
            foreach (var row in rows)
            {
                body.Append(Escape(measurementName, ", "));
                var fields = new List<string>();
                long? timestamp = null;
                foreach (var p in props)
                {
                    var value = p.GetValue(row);
                    if (value == null)
                        continue;
                    if (p.GetCustomAttribute<InfluxTagAttribute>() is { } tag)
                        body.Append(',').Append(Escape(tag.Name, ",= ")).Append('=').Append(Escape(Convert.ToString(value, CultureInfo.InvariantCulture)!, ",= "));
                    else if (p.GetCustomAttribute<InfluxFieldAttribute>() is { } field)
                        fields.Add(Escape(field.Name, ",= ") + "=" + FieldValue(value));
                    else if (p.GetCustomAttribute<InfluxTimestampAttribute>() != null)
                        timestamp = (((DateTime)value).ToUniversalTime() - DateTime.UnixEpoch).Ticks * 100;
                }
                body.Append(' ').Append(string.Join(",", fields));
                if (timestamp != null)
                    body.Append(' ').Append(timestamp.Value);
                body.Append('\n');
            }

            using var content = new StringContent(body.ToString(), Encoding.UTF8, "text/plain");
            using var response = await _http.PostAsync($"write?db={Uri.EscapeDataString(db)}&precision=ns", content);
            await EnsureSuccessAsync(response);
        }

        public void Dispose() => _http.Dispose();

        private async Task<HttpResponseMessage> PostQueryAsync(string db, string query, int? chunkSize, CancellationToken cancellationToken)
        {
            var form = new Dictionary<string, string> { ["db"] = db ?? "", ["q"] = query, ["epoch"] = "ns" };
            if (chunkSize != null)
            {
                form["chunked"] = "true";
                form["chunk_size"] = chunkSize.Value.ToString(CultureInfo.InvariantCulture);
            }
            var request = new HttpRequestMessage(HttpMethod.Post, "query") { Content = new FormUrlEncodedContent(form) };
            var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            await EnsureSuccessAsync(response);
            return response;
        }

        private static async Task EnsureSuccessAsync(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
                return;
            var text = await response.Content.ReadAsStringAsync();
            response.Dispose();
            throw new InfluxException($"InfluxDB answered {(int)response.StatusCode}: {text}");
        }

        private static string Escape(string text, string special)
        {
            var sb = new StringBuilder();
            foreach (var c in text)
                sb.Append(special.Contains(c) ? "\\" + c : c.ToString());
            return sb.ToString();
        }

        private static string FieldValue(object value) => value switch
        {
            bool b => b ? "true" : "false",
            int or long or short or byte => Convert.ToString(value, CultureInfo.InvariantCulture) + "i",
            float or double or decimal => Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture),
            _ => "\"" + Convert.ToString(value, CultureInfo.InvariantCulture)!.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""
        };
    }

    /// <summary>One statement's piece of a response: an error, an empty statement, or part of a series.</summary>
    internal sealed class Piece<TInfluxRow>
    {
        public int StatementId { get; init; }
        public string? Error { get; init; }
        public string? SeriesKey { get; init; }
        public string? Name { get; init; }
        public IDictionary<string, object> Tags { get; init; } = new Dictionary<string, object>();
        public List<TInfluxRow> Rows { get; } = new();
    }

    /// <summary>Reads the JSON documents of a response one line at a time and hands out their pieces.</summary>
    internal sealed class ChunkReader<TInfluxRow> : IDisposable where TInfluxRow : DynamicInfluxRow, new()
    {
        private readonly HttpResponseMessage _response;
        private readonly StreamReader _reader;
        private readonly Queue<Piece<TInfluxRow>> _pending = new();

        public ChunkReader(HttpResponseMessage response, StreamReader reader)
        {
            _response = response;
            _reader = reader;
        }

        public async Task<Piece<TInfluxRow>?> PeekAsync(CancellationToken cancellationToken)
        {
            while (_pending.Count == 0)
            {
                var line = await _reader.ReadLineAsync(cancellationToken);
                if (line == null)
                    return null;
                foreach (var piece in Parse(line))
                    _pending.Enqueue(piece);
            }
            return _pending.Peek();
        }

        public async Task<Piece<TInfluxRow>?> TakeAsync(CancellationToken cancellationToken) =>
            await PeekAsync(cancellationToken) == null ? null : _pending.Dequeue();

        public async Task SkipWhileAsync(Func<Piece<TInfluxRow>, bool> predicate, CancellationToken cancellationToken)
        {
            while (await PeekAsync(cancellationToken) is { } piece && predicate(piece))
                _pending.Dequeue();
        }

        public void Dispose()
        {
            _reader.Dispose();
            _response.Dispose();
        }

        public static IEnumerable<Piece<TInfluxRow>> Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                yield break;
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var topError))
                yield return new Piece<TInfluxRow> { Error = topError.GetString() };
            if (!root.TryGetProperty("results", out var results))
                yield break;
            foreach (var result in results.EnumerateArray())
            {
                var statementId = result.TryGetProperty("statement_id", out var sid) ? sid.GetInt32() : 0;
                if (result.TryGetProperty("error", out var error))
                {
                    yield return new Piece<TInfluxRow> { StatementId = statementId, Error = error.GetString() };
                    continue;
                }
                if (!result.TryGetProperty("series", out var seriesList))
                {
                    yield return new Piece<TInfluxRow> { StatementId = statementId };
                    continue;
                }
                foreach (var series in seriesList.EnumerateArray())
                {
                    var name = series.TryGetProperty("name", out var n) ? n.GetString() : null;
                    var tags = new Dictionary<string, object>(StringComparer.Ordinal);
                    if (series.TryGetProperty("tags", out var t))
                        foreach (var tag in t.EnumerateObject())
                            tags[tag.Name] = tag.Value.GetString() ?? "";
                    var piece = new Piece<TInfluxRow>
                    {
                        StatementId = statementId,
                        Name = name,
                        Tags = tags,
                        SeriesKey = name + "|" + string.Join(",", tags.Select(kv => kv.Key + "=" + kv.Value))
                    };
                    var columns = series.GetProperty("columns").EnumerateArray().Select(c => c.GetString()!).ToList();
                    if (series.TryGetProperty("values", out var values))
                        foreach (var value in values.EnumerateArray())
                            piece.Rows.Add(ToRow(columns, value));
                    yield return piece;
                }
            }
        }

        private static TInfluxRow ToRow(List<string> columns, JsonElement values)
        {
            var row = new TInfluxRow();
            var i = 0;
            foreach (var cell in values.EnumerateArray())
            {
                var column = columns[i++];
                if (column == "time" && cell.ValueKind == JsonValueKind.Number)
                    row.Timestamp = DateTime.UnixEpoch.AddTicks(cell.GetInt64() / 100);
                else
                    row.Fields[column] = cell.ValueKind switch
                    {
                        JsonValueKind.String => cell.GetString(),
                        JsonValueKind.Number => cell.TryGetInt64(out var l) ? (object)l : cell.GetDouble(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        _ => null
                    };
            }
            return row;
        }
    }
}
