// Stand-in for Elasticsearch 7.17, which cannot be had here: a small HTTP server that NEST talks to unchanged.
// It keeps documents in memory and evaluates what it is sent: bulk and single index/delete, search (bool, term,
// terms, wildcard, range, ids, match_all, match, multi_match with boosts, from/size, sort, highlight, terms and
// nested aggregations under typed_keys names) and count. "x.keyword" is the exact value of x; a plain text field
// matches its lower-cased words. Loopback only.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elasticsearch.StandIn
{
    public sealed class ElasticsearchStandIn : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Dictionary<string, List<(string Id, JObject Source)>> _indices = new();
        private readonly object _lock = new();

        private ElasticsearchStandIn(string url)
        {
            var uri = new Uri(url);
            if (!IPAddress.TryParse(uri.Host, out var address) ? uri.Host != "localhost" : !IPAddress.IsLoopback(address))
                throw new ArgumentException("The stand-in listens on loopback addresses only.", nameof(url));
            Url = $"http://{uri.Host}:{uri.Port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(ListenAsync);
        }

        public string Url { get; }

        public static ElasticsearchStandIn Start(string url) => new(url);

        /// <summary>Starts the stand-in on a free loopback port.</summary>
        public static ElasticsearchStandIn StartOnFreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new ElasticsearchStandIn($"http://127.0.0.1:{port}/");
        }

        public void Dispose() => _listener.Close();

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            int status;
            JToken body;
            try
            {
                string text;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                // Any exception, including an unsupported query or aggregation, comes back as 400
                // parsing_exception with the message as reason. Elasticsearch instead reports each
                // error under its own type and status.
                lock (_lock) (status, body) = Route(context.Request.HttpMethod, context.Request.Url.AbsolutePath, text);
            }
            catch (Exception e)
            {
                (status, body) = Error(400, "parsing_exception", e.Message);
            }
            response.StatusCode = status;
            response.ContentType = "application/json; charset=UTF-8";
            response.Headers["X-Elastic-Product"] = "Elasticsearch";
            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
            response.Close();
        }

        private (int, JToken) Route(string method, string path, string text)
        {
            var parts = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            if (parts.Length == 0)
                return (200, new JObject
                {
                    ["name"] = "standin", ["cluster_name"] = "elasticsearch-standin", ["tagline"] = "You Know, for Search",
                    ["version"] = new JObject { ["number"] = "7.17.5", ["build_flavor"] = "default", ["lucene_version"] = "8.11.1", ["minimum_wire_compatibility_version"] = "6.8.0", ["minimum_index_compatibility_version"] = "6.0.0-beta1" }
                });
            if (parts[^1] == "_bulk") return (200, Bulk(parts.Length > 1 ? parts[0] : null, text));
            if (parts.Length == 3 && parts[1] == "_doc")
            {
                if (method == "DELETE") return Delete(parts[0], parts[2]);
                // This answers 201 even when a document is replaced, whereas Elasticsearch answers
                // 200 for an update; the body's result still says updated. A GET of a single
                // document is not handled here and falls through to the 400.
                if (method is "PUT" or "POST") return (201, Index(parts[0], parts[2], Parse(text)));
            }
            // Only one path segment may precede _search or _count. A search of /_search with no
            // index falls through to the 400, and index names are looked up literally, so _all or
            // a pattern such as library-* gives 404 instead of being expanded as Elasticsearch
            // does.
            if (parts.Length == 2 && parts[1] is "_search" or "_count")
            {
                var request = string.IsNullOrWhiteSpace(text) ? new JObject() : Parse(text);
                var names = parts[0].Split(',');
                var missing = names.FirstOrDefault(x => !_indices.ContainsKey(x));
                if (missing != null) return Error(404, "index_not_found_exception", $"no such index [{missing}]");
                var documents = names.SelectMany(name => _indices[name].Select(d => (Index: name, d.Id, d.Source))).ToList();
                return (200, parts[1] == "_count" ? Count(documents, request) : Search(documents, request));
            }
            return Error(400, "illegal_argument_exception", $"no handler for [{method}] [{path}]");
        }

        /// <summary>JSON as sent: strings that look like dates stay strings.</summary>
        private static JObject Parse(string text)
        {
            using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
            return JObject.Load(reader);
        }

        private static (int, JToken) Error(int status, string type, string reason)
            => (status, new JObject { ["error"] = new JObject { ["type"] = type, ["reason"] = reason }, ["status"] = status });

        private JObject Index(string index, string id, JObject source)
        {
            if (!_indices.TryGetValue(index, out var documents)) _indices[index] = documents = new();
            var at = documents.FindIndex(x => x.Id == id);
            if (at >= 0) documents[at] = (id, source); else documents.Add((id, source));
            // A written document is searchable at once with no refresh, and _version is always 1,
            // whereas Elasticsearch raises the version on every write.
            return new JObject { ["_index"] = index, ["_type"] = "_doc", ["_id"] = id, ["_version"] = 1, ["result"] = at >= 0 ? "updated" : "created", ["status"] = at >= 0 ? 200 : 201 };
        }

        private (int, JToken) Delete(string index, string id)
        {
            var removed = _indices.TryGetValue(index, out var documents) && documents.RemoveAll(x => x.Id == id) > 0;
            return (removed ? 200 : 404, new JObject { ["_index"] = index, ["_type"] = "_doc", ["_id"] = id, ["result"] = removed ? "deleted" : "not_found", ["status"] = removed ? 200 : 404 });
        }

        private JObject Bulk(string defaultIndex, string text)
        {
            var items = new JArray();
            var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < lines.Length; i++)
            {
                var action = (JProperty)Parse(lines[i]).First;
                var index = (string)action.Value["_index"] ?? defaultIndex;
                var id = (string)action.Value["_id"] ?? Guid.NewGuid().ToString("N");
                if (action.Name == "delete")
                {
                    var (_, result) = Delete(index, id);
                    items.Add(new JObject { ["delete"] = result });
                }
                else
                {
                    // Every non-delete action stores the next line as the whole source. A create
                    // on an existing id therefore overwrites instead of failing with a 409
                    // conflict, and an update's partial doc line replaces the document rather than
                    // being merged. The errors flag is always false.
                    items.Add(new JObject { [action.Name] = Index(index, id, Parse(lines[++i])) });
                }
            }
            return new JObject { ["took"] = 1, ["errors"] = false, ["items"] = items };
        }

        private static JObject Shards() => new() { ["total"] = 1, ["successful"] = 1, ["skipped"] = 0, ["failed"] = 0 };

        private static JObject Count(List<(string Index, string Id, JObject Source)> documents, JObject request)
            => new() { ["count"] = documents.Count(d => Evaluate(request["query"], d.Id, d.Source).Matched), ["_shards"] = Shards() };

        private static JObject Search(List<(string Index, string Id, JObject Source)> documents, JObject request)
        {
            var matched = documents.Select((d, order) => (Doc: d, Order: order, Result: Evaluate(request["query"], d.Id, d.Source)))
                .Where(x => x.Result.Matched).ToList();
            var sorts = (request["sort"] as JArray)?.Select(ParseSort).ToList() ?? new List<(string Field, bool Descending)>();
            matched.Sort((a, b) =>
            {
                foreach (var (field, descending) in sorts)
                {
                    var c = field == "_score"
                        ? (descending ? b.Result.Score.CompareTo(a.Result.Score) : a.Result.Score.CompareTo(b.Result.Score))
                        : CompareForSort(FirstValue(a.Doc.Source, field), FirstValue(b.Doc.Source, field), descending);
                    if (c != 0) return c;
                }
                var byScore = sorts.Count == 0 ? b.Result.Score.CompareTo(a.Result.Score) : 0;
                return byScore != 0 ? byScore : a.Order.CompareTo(b.Order);
            });

            var from = (int?)request["from"] ?? 0;
            var size = (int?)request["size"] ?? 10;
            var terms = new List<string>();
            CollectTextQueries(request["query"], terms);
            var hits = new JArray();
            foreach (var hit in matched.Skip(from).Take(size))
            {
                var json = new JObject
                {
                    ["_index"] = hit.Doc.Index, ["_type"] = "_doc", ["_id"] = hit.Doc.Id,
                    ["_score"] = sorts.Count == 0 ? hit.Result.Score : null, ["_source"] = hit.Doc.Source
                };
                // The whole field value becomes the single fragment, not Elasticsearch's fragments
                // of about 100 characters. Any listed field holding any match or multi_match word
                // is marked even if the query did not search that field, while term queries give
                // no highlight at all.
                var highlight = Highlight(request["highlight"] as JObject, hit.Doc.Source, terms);
                if (highlight.HasValues) json["highlight"] = highlight;
                hits.Add(json);
            }
            // The total is always exact with relation eq, whereas Elasticsearch stops counting at
            // 10,000 hits by default and then reports gte.
            var response = new JObject
            {
                ["took"] = 1, ["timed_out"] = false, ["_shards"] = Shards(),
                ["hits"] = new JObject
                {
                    ["total"] = new JObject { ["value"] = matched.Count, ["relation"] = "eq" },
                    ["max_score"] = matched.Count == 0 || sorts.Count > 0 ? null : matched.Max(x => x.Result.Score),
                    ["hits"] = hits
                }
            };
            var aggregations = request["aggs"] ?? request["aggregations"];
            if (aggregations is JObject aggs)
                response["aggregations"] = Aggregate(aggs, matched.Select(x => (JToken)x.Doc.Source).ToList());
            return response;
        }

        private static (string, bool) ParseSort(JToken sort)
        {
            if (sort.Type == JTokenType.String) return ((string)sort, (string)sort == "_score");
            var property = (JProperty)sort.First;
            var order = property.Value.Type == JTokenType.String ? (string)property.Value : (string)property.Value["order"];
            return (property.Name, order == "desc" || (order == null && property.Name == "_score"));
        }

        /// <summary>Missing values sort last either way.</summary>
        private static int CompareForSort(JToken a, JToken b, bool descending)
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : 1) : -1;
            var c = CompareValues(a, b);
            return descending ? -c : c;
        }

        // ---- values -------------------------------------------------------------------------------------

        /// <summary>The values at a dotted path ("x.keyword" is x), arrays flattened.</summary>
        private static List<JToken> Values(JToken root, string field)
        {
            if (field.EndsWith(".keyword")) field = field[..^".keyword".Length];
            var current = new List<JToken> { root };
            foreach (var name in field.Split('.'))
            {
                current = current.SelectMany(Flatten).OfType<JObject>().Select(o => o[name]).Where(x => x != null && x.Type != JTokenType.Null).ToList();
            }
            return current.SelectMany(Flatten).Where(x => x.Type != JTokenType.Null).ToList();
        }

        private static IEnumerable<JToken> Flatten(JToken token)
            => token is JArray array ? array.SelectMany(Flatten) : new[] { token };

        private static JToken FirstValue(JToken root, string field) => Values(root, field).FirstOrDefault();

        private static string Text(JToken value) => value.Type switch
        {
            JTokenType.Date => ((DateTime)value).ToString("o", CultureInfo.InvariantCulture),
            JTokenType.Boolean => ((bool)value) ? "true" : "false",
            JTokenType.Float => ((double)value).ToString(CultureInfo.InvariantCulture),
            _ => value.Type is JTokenType.Object or JTokenType.Array ? value.ToString(Formatting.None) : (string)value
        };

        private static IEnumerable<string> Words(string text)
            => Regex.Matches(text ?? string.Empty, @"[\p{L}\p{N}\p{M}_]+").Select(m => m.Value.ToLowerInvariant());

        private static bool IsKeyword(string field) => field.EndsWith(".keyword") || field is "_id";

        private static bool TryNumber(JToken value, out double number)
            => double.TryParse(Text(value), NumberStyles.Float, CultureInfo.InvariantCulture, out number);

        private static bool TryDate(JToken value, out DateTime date)
        {
            date = default;
            if (value.Type == JTokenType.Date) { date = ((DateTime)value).ToUniversalTime(); return true; }
            var text = Text(value);
            return text != null && Regex.IsMatch(text, @"^\d{4}-\d{2}-\d{2}")
                   && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date);
        }

        /// <summary>Numbers as numbers, dates as dates, else ordinal text.</summary>
        private static int CompareValues(JToken a, JToken b)
        {
            if (TryNumber(a, out var x) && TryNumber(b, out var y)) return x.CompareTo(y);
            if (TryDate(a, out var d1) && TryDate(b, out var d2)) return d1.CompareTo(d2);
            return string.CompareOrdinal(Text(a), Text(b));
        }

        private static bool TermMatches(string field, JToken stored, JToken wanted)
        {
            if (IsKeyword(field)) return Text(stored) == Text(wanted);
            if (stored.Type is JTokenType.Integer or JTokenType.Float or JTokenType.Boolean or JTokenType.Date)
                return CompareValues(stored, wanted) == 0;
            // The wanted value is lower-cased before being looked up among the field's words.
            // Elasticsearch does not analyze a term query, so there an upper-case term finds
            // nothing in a text field.
            return Words(Text(stored)).Contains(Text(wanted)?.ToLowerInvariant());
        }

        private static bool WildcardMatches(string pattern, string text, bool caseInsensitive)
        {
            var regex = new StringBuilder("^");
            for (var i = 0; i < pattern.Length; i++)
            {
                var c = pattern[i];
                if (c == '\\' && i + 1 < pattern.Length) regex.Append(Regex.Escape(pattern[++i].ToString()));
                else if (c == '*') regex.Append(".*");
                else if (c == '?') regex.Append('.');
                else regex.Append(Regex.Escape(c.ToString()));
            }
            return Regex.IsMatch(text ?? string.Empty, regex.Append('$').ToString(), (caseInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None) | RegexOptions.Singleline);
        }

        // ---- queries ------------------------------------------------------------------------------------

        private readonly record struct Result(bool Matched, double Score);

        private static (string Field, JToken Body) Single(JToken query)
        {
            var property = ((JObject)query).Properties().First(p => p.Name is not ("boost" or "_name"));
            return (property.Name, property.Value);
        }

        private static Result Evaluate(JToken query, string id, JObject source)
        {
            if (query == null || !query.HasValues) return new Result(true, 1.0);
            var clause = (JProperty)query.First;
            var body = clause.Value;
            var boost = (double?)body["boost"] ?? 1.0;
            switch (clause.Name)
            {
                case "match_all":
                    return new Result(true, boost);
                case "bool":
                {
                    double score = 0;
                    foreach (var must in Clauses(body["must"]))
                    {
                        var r = Evaluate(must, id, source);
                        if (!r.Matched) return new Result(false, 0);
                        score += r.Score;
                    }
                    if (Clauses(body["filter"]).Any(f => !Evaluate(f, id, source).Matched)) return new Result(false, 0);
                    if (Clauses(body["must_not"]).Any(f => Evaluate(f, id, source).Matched)) return new Result(false, 0);
                    var shoulds = Clauses(body["should"]).Select(s => Evaluate(s, id, source)).Where(r => r.Matched).ToList();
                    // A percentage is read as a plain count here, so "50%" needs 50 matching
                    // should clauses, whereas Elasticsearch takes that share of the should
                    // clauses.
                    var minimum = body["minimum_should_match"] != null ? int.Parse(((string)body["minimum_should_match"]).TrimEnd('%'))
                        : (Clauses(body["must"]).Any() || Clauses(body["filter"]).Any() || !Clauses(body["should"]).Any() ? 0 : 1);
                    if (shoulds.Count < minimum) return new Result(false, 0);
                    score += shoulds.Sum(r => r.Score);
                    // A bool with only filter clauses scores 1 times boost here, whereas
                    // Elasticsearch gives filter-only matches a score of 0.
                    return new Result(true, (score == 0 ? 1.0 : score) * boost);
                }
                case "ids":
                    return new Result(body["values"].Any(v => (string)v == id), boost);
                case "term":
                {
                    var (field, value) = Single(body);
                    var wanted = value is JObject o ? o["value"] : value;
                    return new Result(Values(source, field).Any(v => TermMatches(field, v, wanted)), boost);
                }
                case "terms":
                {
                    var (field, value) = Single(body);
                    return new Result(Values(source, field).Any(v => value.Any(w => TermMatches(field, v, w))), boost);
                }
                case "wildcard":
                {
                    var (field, value) = Single(body);
                    var pattern = value is JObject o ? (string)(o["value"] ?? o["wildcard"]) : (string)value;
                    var insensitive = value is JObject p && (bool?)p["case_insensitive"] == true;
                    var candidates = Values(source, field).Select(Text);
                    if (!IsKeyword(field)) candidates = candidates.SelectMany(Words);
                    return new Result(candidates.Any(t => WildcardMatches(IsKeyword(field) ? pattern : pattern.ToLowerInvariant(), t, insensitive)), boost);
                }
                case "range":
                {
                    var (field, bounds) = Single(body);
                    bool InRange(JToken v) =>
                        (bounds["gte"] == null || CompareValues(v, bounds["gte"]) >= 0) && (bounds["gt"] == null || CompareValues(v, bounds["gt"]) > 0) &&
                        (bounds["lte"] == null || CompareValues(v, bounds["lte"]) <= 0) && (bounds["lt"] == null || CompareValues(v, bounds["lt"]) < 0);
                    return new Result(Values(source, field).Any(InRange), boost);
                }
                case "match":
                {
                    var (field, value) = Single(body);
                    var text = value is JObject o ? (string)o["query"] : (string)value;
                    return TextScore(source, new[] { field }, text, value is JObject m && (string)m["operator"] == "and", boost);
                }
                case "multi_match":
                    // Without fields, "*" is looked up as a literal property name and nothing
                    // matches, whereas Elasticsearch then searches all eligible fields.
                    return TextScore(source, body["fields"]?.Select(f => (string)f) ?? new[] { "*" }, (string)body["query"], (string)body["operator"] == "and", boost);
                default:
                    throw new NotSupportedException($"query [{clause.Name}] is not supported by the stand-in");
            }
        }

        private static IEnumerable<JToken> Clauses(JToken token)
            => token == null ? Enumerable.Empty<JToken>() : token is JArray array ? array : new[] { token };

        /// <summary>Best field: its boost times the query words it holds (all of them with the "and" operator).</summary>
        private static Result TextScore(JObject source, IEnumerable<string> fields, string text, bool allWords, double boost)
        {
            // Scores are plain word counts times boosts, not Elasticsearch's relevance scoring, so
            // ordering by score can differ from a real cluster.
            var words = Words(text).Distinct().ToList();
            double best = 0;
            foreach (var spec in fields)
            {
                var parts = spec.Split('^');
                var fieldBoost = parts.Length > 1 ? double.Parse(parts[1], CultureInfo.InvariantCulture) : 1.0;
                var fieldWords = Values(source, parts[0]).SelectMany(v => Words(Text(v))).ToHashSet();
                var matched = words.Count(fieldWords.Contains);
                if (allWords && matched < words.Count) matched = 0;
                best = Math.Max(best, matched * fieldBoost);
            }
            return new Result(best > 0, best * boost);
        }

        private static void CollectTextQueries(JToken query, List<string> words)
        {
            if (query is JObject o)
            {
                foreach (var property in o.Properties())
                {
                    if (property.Name == "multi_match") words.AddRange(Words((string)property.Value["query"]));
                    else if (property.Name == "match") words.AddRange(Words(Text(Single(property.Value).Body is JObject m ? m["query"] : Single(property.Value).Body)));
                    else CollectTextQueries(property.Value, words);
                }
            }
            else if (query is JArray array)
            {
                foreach (var item in array) CollectTextQueries(item, words);
            }
        }

        private static JObject Highlight(JObject highlight, JObject source, List<string> words)
        {
            var result = new JObject();
            if (highlight?["fields"] is not JObject fields || words.Count == 0) return result;
            var pre = (string)highlight["pre_tags"]?.First ?? "<em>";
            var post = (string)highlight["post_tags"]?.First ?? "</em>";
            foreach (var field in fields.Properties().Select(p => p.Name))
            {
                var fragments = Values(source, field).Select(Text)
                    .Where(t => Words(t).Any(words.Contains))
                    .Select(t => Regex.Replace(t, @"[\p{L}\p{N}\p{M}_]+", m => words.Contains(m.Value.ToLowerInvariant()) ? pre + m.Value + post : m.Value))
                    .ToList();
                if (fragments.Count > 0) result[field] = new JArray(fragments);
            }
            return result;
        }

        // ---- aggregations -------------------------------------------------------------------------------

        private static JObject Aggregate(JObject aggregations, List<JToken> documents)
        {
            var result = new JObject();
            foreach (var aggregation in aggregations.Properties())
            {
                var body = (JObject)aggregation.Value;
                var subAggregations = (body["aggs"] ?? body["aggregations"]) as JObject;
                if (body["terms"] is JObject terms)
                {
                    var field = (string)terms["field"];
                    var size = (int?)terms["size"] ?? 10;
                    var values = documents.SelectMany(d => Values(d, field).Select(v => (Doc: d, Value: v)).DistinctBy(x => Text(x.Value))).ToList();
                    var numeric = values.Count > 0 && values.All(x => x.Value.Type is JTokenType.Integer or JTokenType.Float);
                    var groups = values.GroupBy(x => Text(x.Value)).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).ToList();
                    var buckets = new JArray();
                    foreach (var group in groups.Take(size))
                    {
                        var bucket = new JObject { ["key"] = numeric ? group.First().Value : group.Key, ["doc_count"] = group.Count() };
                        if (subAggregations != null) bucket.Merge(Aggregate(subAggregations, group.Select(x => x.Doc).ToList()));
                        buckets.Add(bucket);
                    }
                    result[(numeric ? "lterms#" : "sterms#") + aggregation.Name] = new JObject
                    {
                        ["doc_count_error_upper_bound"] = 0,
                        ["sum_other_doc_count"] = groups.Skip(size).Sum(g => g.Count()),
                        ["buckets"] = buckets
                    };
                }
                else if (body["nested"] is JObject nested)
                {
                    var path = (string)nested["path"];
                    // each nested object stands on its own, under its full path
                    var inner = documents.SelectMany(d => Values(d, path).OfType<JObject>())
                        .Select(o => (JToken)WrapAtPath(path, o)).ToList();
                    var json = new JObject { ["doc_count"] = inner.Count };
                    if (subAggregations != null) json.Merge(Aggregate(subAggregations, inner));
                    result["nested#" + aggregation.Name] = json;
                }
                else
                {
                    throw new NotSupportedException($"aggregation [{aggregation.Name}] is not supported by the stand-in");
                }
            }
            return result;
        }

        private static JObject WrapAtPath(string path, JObject inner)
        {
            JToken current = inner;
            foreach (var name in path.Split('.').Reverse()) current = new JObject { [name] = current };
            return (JObject)current;
        }
    }
}
