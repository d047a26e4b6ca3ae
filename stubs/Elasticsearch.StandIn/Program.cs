// Stand-in for Elasticsearch: runs the in-memory server on the loopback URL it is given
// (dotnet run --project stubs/Elasticsearch.StandIn -- http://127.0.0.1:9200/) until it is stopped.
using Elasticsearch.StandIn;

var url = args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("ELASTICSEARCH_STANDIN_URL") ?? "http://127.0.0.1:9200/";
using var server = ElasticsearchStandIn.Start(url);
Console.WriteLine($"Elasticsearch stand-in listening on {server.Url}");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();
await stopped.Task;
