// Stand-in for a MongoDB server, which is not served here: it speaks MongoDB's wire protocol,
// keeps documents in memory per database and collection, and applies the commands that
// MongoDB.Driver sends for this project (handshake, find, insert, update with $set, delete).
// Each write is printed with the document after it.
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace Stubs
{
    public class MongoStandIn
    {
        // Documents by "database.collection".
        private readonly Dictionary<string, List<BsonDocument>> _collections = new Dictionary<string, List<BsonDocument>>();

        /// <summary>
        /// Loads a JSON document of the form { database: { collection: [documents] } }.
        /// </summary>
        public MongoStandIn(string seedFile)
        {
            if (seedFile == null)
                return;
            foreach (var database in BsonDocument.Parse(File.ReadAllText(seedFile)))
                foreach (var collection in database.Value.AsBsonDocument)
                    _collections[$"{database.Name}.{collection.Name}"] = collection.Value.AsBsonArray.Select(d => d.AsBsonDocument).ToList();
        }

        public async Task Run(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new BinaryReader(stream);
                var writer = new BinaryWriter(stream);
                try
                {
                    while (true)
                    {
                        int length = reader.ReadInt32(), requestId = reader.ReadInt32();
                        reader.ReadInt32();
                        int opCode = reader.ReadInt32();
                        var body = new BinaryReader(new MemoryStream(reader.ReadBytes(length - 16)));
                        body.ReadInt32();
                        byte[] reply;
                        if (opCode == 2004)
                        {
                            // OP_QUERY, used for the first handshake only: collection, skip and return count, query.
                            ReadCString(body);
                            body.ReadInt64();
                            reply = Execute(ReadDocument(body)).ToBson();
                            WriteHeader(writer, 36 + reply.Length, requestId, 1);
                            writer.Write(0);
                            writer.Write(0L);
                            writer.Write(0);
                            writer.Write(1);
                        }
                        else
                        {
                            // OP_MSG: one kind-0 section with the command, kind-1 sections with its document lists.
                            var command = new BsonDocument();
                            var lists = new List<BsonElement>();
                            while (body.BaseStream.Position < body.BaseStream.Length)
                            {
                                if (body.ReadByte() == 0)
                                {
                                    command = ReadDocument(body);
                                    continue;
                                }
                                long end = body.BaseStream.Position - 4 + body.ReadInt32();
                                var name = ReadCString(body);
                                var documents = new BsonArray();
                                while (body.BaseStream.Position < end)
                                    documents.Add(ReadDocument(body));
                                lists.Add(new BsonElement(name, documents));
                            }
                            command.AddRange(lists);
                            reply = Execute(command).ToBson();
                            WriteHeader(writer, 21 + reply.Length, requestId, 2013);
                            writer.Write(0);
                            writer.Write((byte)0);
                        }
                        writer.Write(reply);
                        writer.Flush();
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (IOException)
                {
                }
            }
        }

        private static void WriteHeader(BinaryWriter writer, int length, int responseTo, int opCode)
        {
            writer.Write(length);
            writer.Write(0);
            writer.Write(responseTo);
            writer.Write(opCode);
        }

        private static string ReadCString(BinaryReader reader)
        {
            var bytes = new List<byte>();
            for (byte b; (b = reader.ReadByte()) != 0;)
                bytes.Add(b);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        private static BsonDocument ReadDocument(BinaryReader reader)
        {
            int size = reader.ReadInt32();
            reader.BaseStream.Position -= 4;
            return BsonSerializer.Deserialize<BsonDocument>(reader.ReadBytes(size));
        }

        private BsonDocument Execute(BsonDocument command)
        {
            var name = command.GetElement(0).Name;
            // Every command, reads and the handshake included, adds an empty list for its
            // namespace, while a real MongoDB server creates no collection on a read.
            var ns = $"{command.GetValue("$db", "admin")}.{command[0]}";
            lock (_collections)
            {
                if (!_collections.TryGetValue(ns, out var documents))
                    _collections[ns] = documents = new List<BsonDocument>();
                int n = 0;
                switch (name)
                {
                    case "hello":
                    case "isMaster":
                    case "ismaster":
                        // The handshake always answers as a writable primary with fixed limits and
                        // wire versions; a real server reports its own.
                        return new BsonDocument
                        {
                            { "helloOk", true }, { "isWritablePrimary", true }, { "ismaster", true },
                            { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                            { "localTime", DateTime.UtcNow }, { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "ok", 1 }
                        };
                    case "find":
                        // Only filter and limit are read, so sort, skip and projection are
                        // ignored, though a real server applies them; every match comes back in
                        // the first batch with a closed cursor.
                        var found = documents.Where(d => Matches(d, command.GetValue("filter", new BsonDocument()).AsBsonDocument, out _));
                        if (command.GetValue("limit", 0).ToInt32() > 0)
                            found = found.Take(command["limit"].ToInt32());
                        return new BsonDocument
                        {
                            { "cursor", new BsonDocument { { "firstBatch", new BsonArray(found) }, { "id", 0L }, { "ns", ns } } }, { "ok", 1 }
                        };
                    case "insert":
                        foreach (BsonDocument document in command["documents"].AsBsonArray)
                        {
                            if (!document.Contains("_id"))
                                document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                            documents.Add(document);
                            Print(ns, name, document);
                            n++;
                        }
                        return new BsonDocument { { "n", n }, { "ok", 1 } };
                    case "update":
                        foreach (BsonDocument update in command["updates"].AsBsonArray)
                        {
                            // Only $set is applied here, while a real server also takes other
                            // operators and replacement documents; upsert is ignored, unlike on a
                            // real server.
                            if (!update["u"].AsBsonDocument.Names.SequenceEqual(new[] { "$set" }))
                                return Error($"only $set is supported: {update["u"]}");
                            foreach (var document in documents)
                            {
                                if (!Matches(document, update["q"].AsBsonDocument, out int index))
                                    continue;
                                foreach (var set in update["u"]["$set"].AsBsonDocument)
                                    Set(document, set.Name.Replace("$", index.ToString()).Split('.'), set.Value);
                                Print(ns, name, document);
                                n++;
                                if (!update.GetValue("multi", false).ToBoolean())
                                    break;
                            }
                        }
                        // nModified counts every matched document, even one whose values were
                        // already equal; a real server counts only the documents it changed.
                        return new BsonDocument { { "n", n }, { "nModified", n }, { "ok", 1 } };
                    case "delete":
                        foreach (BsonDocument delete in command["deletes"].AsBsonArray)
                        {
                            var matching = documents.Where(d => Matches(d, delete["q"].AsBsonDocument, out _)).ToList();
                            foreach (var document in matching.Take(delete["limit"].ToInt32() == 1 ? 1 : matching.Count))
                            {
                                documents.Remove(document);
                                Print(ns, name, document);
                                n++;
                            }
                        }
                        return new BsonDocument { { "n", n }, { "ok", 1 } };
                    default:
                        return Error($"no such command: '{name}'");
                }
            }
        }

        private static BsonDocument Error(string message)
        {
            // Code 59 is what a real server gives for an unknown command; the stub also uses it
            // for a rejected update, where a real server gives other codes.
            return new BsonDocument { { "ok", 0 }, { "errmsg", message }, { "code", 59 } };
        }

        private static void Print(string ns, string write, BsonDocument document)
        {
            Console.WriteLine($"{ns} {write}: {document}");
        }

        /// <summary>
        /// Equality, or $elemMatch, on each (dotted) path of the filter; index is the position, in the first array
        /// on the way, of the element that matched, for the positional $ of an update.
        /// </summary>
        private static bool Matches(BsonDocument document, BsonDocument filter, out int index)
        {
            index = -1;
            foreach (var condition in filter)
            {
                // Any other operator in the filter, such as $gt or $in, is compared as a plain
                // value instead of being interpreted as a real server would.
                var elemMatch = (condition.Value as BsonDocument)?.GetValue("$elemMatch", null)?.AsBsonDocument;
                var match = Values(document, condition.Name.Split('.'), 0, -1)
                    .FirstOrDefault(v => elemMatch == null ? v.Value.Equals(condition.Value) : v.Value is BsonDocument item && Matches(item, elemMatch, out _));
                if (match.Value == null)
                    return false;
                if (match.Index >= 0)
                    index = match.Index;
            }
            return true;
        }

        private static IEnumerable<(BsonValue Value, int Index)> Values(BsonValue value, string[] path, int step, int index)
        {
            if (value is BsonArray array)
                return array.SelectMany((item, i) => Values(item, path, step, index < 0 ? i : index));
            if (step == path.Length)
                return new[] { (value, index) };
            if (value is BsonDocument document && document.TryGetValue(path[step], out var child))
                return Values(child, path, step + 1, index);
            return Enumerable.Empty<(BsonValue, int)>();
        }

        private static void Set(BsonValue target, string[] path, BsonValue value)
        {
            for (int step = 0; step < path.Length - 1; ++step)
            {
                if (target is BsonArray array)
                    target = array[int.Parse(path[step])];
                else if (target.AsBsonDocument.TryGetValue(path[step], out var child))
                    target = child;
                else
                    target.AsBsonDocument[path[step]] = target = new BsonDocument();
            }
            if (target is BsonArray last)
                last[int.Parse(path[^1])] = value;
            else
                target.AsBsonDocument[path[^1]] = value;
        }
    }
}
