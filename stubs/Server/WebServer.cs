// Stands in for the game's web server: accounts, stats, online scores and replays, ratings, map downloads and uploads, the update list.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace Server
{
    public class WebServer
    {
        class Account
        {
            internal string Name;
            internal string Password;
            internal int Plays;
            internal long TotalScore;
            internal HashSet<string> Rated = new HashSet<string>();
        }

        class MapFile
        {
            internal string Name;
            internal string Md5;
            internal byte[] Data;
            internal int Status;
        }

        class PlayRecord
        {
            internal string Player;
            internal string[] Fields;
            internal byte[] Replay;
            internal long Total { get { return long.Parse(Fields[1]); } }
        }

        const int Pending = 2;
        const int UpdateAvailable = 3;
        const int Ranked = 4;
        const int NotSubmitted = 1;

        readonly string data;
        readonly TcpListener listener;
        readonly object sync = new object();
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        readonly List<MapFile> maps = new List<MapFile>();
        readonly List<PlayRecord> best = new List<PlayRecord>();
        readonly Dictionary<int, string> setOwners = new Dictionary<int, string>();
        int nextSetId = 1;

        public WebServer(string dataFolder, int port)
        {
            data = dataFolder;
            string ranked = Path.Combine(data, "maps");
            if (Directory.Exists(ranked))
                foreach (string f in Directory.GetFiles(ranked, "*.osu"))
                    AddMap(Path.GetFileName(f), File.ReadAllBytes(f), Ranked);

            listener = GameServer.Listen(port, Serve);
        }

        public void Stop()
        {
            listener.Stop();
        }

        /// <summary>
        /// One request per connection, answered with Connection: close.
        /// </summary>
        void Serve(TcpClient c)
        {
            try
            {
                using (c)
                {
                    NetworkStream s = c.GetStream();
                    string[] head = ReadHead(s).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string[] requestLine = head[0].Split(' ');
                    Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string h in head.Skip(1))
                        if (h.IndexOf(':') > 0)
                            headers[h.Remove(h.IndexOf(':')).Trim()] = h.Substring(h.IndexOf(':') + 1).Trim();

                    string v;
                    if (headers.TryGetValue("Expect", out v) && v.ToLowerInvariant() == "100-continue")
                        Write(s, "HTTP/1.1 100 Continue\r\n\r\n");

                    // The body length comes only from Content-Length. A chunked body, which
                    // HTTP/1.1 servers are required to accept, is taken as empty here, and its
                    // bytes are never read.
                    byte[] body = new byte[headers.TryGetValue("Content-Length", out v) ? int.Parse(v) : 0];
                    for (int read = 0; read < body.Length; )
                    {
                        int n = s.Read(body, read, body.Length - read);
                        if (n == 0) return;
                        read += n;
                    }

                    string target = requestLine[1];
                    if (target.StartsWith("http://"))
                        target = target.Substring(target.IndexOf('/', 7));
                    int q = target.IndexOf('?');
                    string path = Uri.UnescapeDataString(q < 0 ? target : target.Remove(q));
                    NameValueCollection query = HttpUtility.ParseQueryString(q < 0 ? "" : target.Substring(q + 1));

                    int status = 200;
                    byte[] answer;
                    try
                    {
                        string ct;
                        headers.TryGetValue("Content-Type", out ct);
                        answer = Handle(path, query, ct, body);
                    }
                    catch (HttpError e)
                    {
                        status = e.Status;
                        answer = Encoding.UTF8.GetBytes(e.Message);
                    }
                    catch (Exception e)
                    {
                        status = 400;
                        answer = Encoding.UTF8.GetBytes(e.Message);
                    }

                    Write(s, string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {2}\r\nConnection: close\r\n\r\n",
                        status, status == 200 ? "OK" : "Error", answer.Length));
                    s.Write(answer, 0, answer.Length);
                }
            }
            catch (Exception)
            {
            }
        }

        static string ReadHead(NetworkStream s)
        {
            StringBuilder sb = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) >= 0)
            {
                sb.Append((char)b);
                if (sb.Length >= 4 && sb[sb.Length - 1] == '\n' && sb.ToString(sb.Length - 4, 4) == "\r\n\r\n")
                    return sb.ToString(0, sb.Length - 4);
            }
            throw new IOException("connection closed");
        }

        static void Write(Stream s, string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            s.Write(b, 0, b.Length);
        }

        class HttpError : Exception
        {
            internal int Status;
            internal HttpError(int status, string message) : base(message)
            {
                Status = status;
            }
        }

        byte[] Handle(string path, NameValueCollection q, string contentType, byte[] body)
        {
            lock (sync)
            {
                string lower = path.ToLowerInvariant();
                if (lower.StartsWith("/web/maps/"))
                {
                    MapFile m = maps.LastOrDefault(x => x.Name.Equals(path.Substring(10), StringComparison.OrdinalIgnoreCase));
                    if (m == null) throw new HttpError(404, "no such map");
                    return m.Data;
                }
                if (lower.StartsWith("/release/") && lower != "/release/update2.php")
                    return ReadDataFile("release", path.Substring(9));

                switch (lower)
                {
                    case "/release/update2.php":
                        return Text(UpdateList());
                    case "/forum/download.php":
                        return ReadDataFile("avatars", q["avatar"]);
                    case "/web/osu-stat.php":
                        return Text(OwnStats(q["u"], q["p"]));
                    case "/web/osu-statoth.php":
                        if (q["c"] != Md5(Encoding.UTF8.GetBytes(q["u"] + "SALT_PLACEHOLDER")))
                            throw new HttpError(403, "bad check");
                        Account other = Find(q["u"]);
                        return Text(other == null ? "" : Stats(other));
                    case "/rating/ingame-rate.php":
                        return Text(Rate(Login(q["u"], q["p"]), q["c"], q["v"]));
                    case "/web/osu-getscores.php":
                        return Text(Scores(q["c"], q["f"]));
                    case "/web/osu-getreplay.php":
                        {
                            PlayRecord r = best.FirstOrDefault(x => x.Fields[0] == q["c"] && NameKey(x.Player) == NameKey(q["u"]));
                            if (r == null) throw new HttpError(404, "no replay");
                            return r.Replay;
                        }
                    case "/web/osu-submit.php":
                        {
                            Dictionary<string, byte[]> parts = Multipart(contentType, body);
                            return Text(Submit(Login(q["u"], q["p"]), Encoding.UTF8.GetString(parts["score"]), parts["replay"]));
                        }
                    case "/web/osu-bmsubmit-getid2.php":
                        {
                            Account a = Login(q["u"], q["p"]);
                            setOwners[nextSetId] = a.Name;
                            return Text((nextSetId++).ToString());
                        }
                    case "/web/osu-bmsubmit-upload.php":
                        {
                            Account a = Login(q["u"], q["p"]);
                            int set = int.Parse(q["s"]);
                            string owner;
                            if (!setOwners.TryGetValue(set, out owner) || owner != a.Name)
                                throw new HttpError(403, "not your beatmap set");
                            Upload(Multipart(contentType, body)["osz"]);
                            return Text("ok");
                        }
                }
                throw new HttpError(404, "not found");
            }
        }

        static byte[] Text(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// The nick a name gets in the chat, without "-osu": other players' stats are asked for by
        /// the name read back from the nick, so accounts are matched on this form.
        /// </summary>
        static string NameKey(string name)
        {
            string h = "";
            foreach (char c in name ?? "")
                if (c == ' ' || c < 128 && (char.IsLetterOrDigit(c) || "-^_\\[]{}`".IndexOf(c) >= 0))
                    h += c;
            if (h.Length > 0 && char.IsDigit(h[0]))
                h = "u" + h;
            return h.Replace(' ', '_').ToLowerInvariant();
        }

        static string Md5(byte[] b)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(b).Select(x => x.ToString("x2")));
        }

        byte[] ReadDataFile(string folder, string name)
        {
            string f = Path.Combine(Path.Combine(data, folder), Path.GetFileName(name ?? ""));
            if (name == null || !File.Exists(f)) throw new HttpError(404, "not found");
            return File.ReadAllBytes(f);
        }

        string UpdateList()
        {
            string dir = Path.Combine(data, "release");
            if (!Directory.Exists(dir)) return "";
            return string.Concat(Directory.GetFiles(dir).OrderBy(f => f).Select(f => Path.GetFileName(f) + " " + Md5(File.ReadAllBytes(f)) + "\n"));
        }

        Account Find(string name)
        {
            Account a;
            accounts.TryGetValue(NameKey(name), out a);
            return a;
        }

        /// <summary>
        /// A name seen for the first time becomes an account with the password given.
        /// </summary>
        Account Login(string name, string password)
        {
            if (string.IsNullOrEmpty(name) || NameKey(name) == "" || string.IsNullOrEmpty(password))
                throw new HttpError(403, "login failed");
            Account a = Find(name);
            if (a == null)
                accounts[NameKey(name)] = a = new Account { Name = name, Password = password };
            if (a.Password != password)
                throw new HttpError(403, "login failed");
            return a;
        }

        string OwnStats(string name, string password)
        {
            try
            {
                return Stats(Login(name, password));
            }
            catch (HttpError)
            {
                return "";
            }
        }

        /// <summary>
        /// ranked score|accuracy|plays|total score|rank|avatar file or 0
        /// </summary>
        string Stats(Account a)
        {
            List<Account> order = accounts.Values.OrderByDescending(RankedScore).ToList();
            string avatar = "0";
            string dir = Path.Combine(data, "avatars");
            if (Directory.Exists(dir))
                avatar = Directory.GetFiles(dir).Select(Path.GetFileName).FirstOrDefault(f => NameKey(Path.GetFileNameWithoutExtension(f)) == NameKey(a.Name)) ?? "0";
            return string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}|{4}|{5}",
                Math.Min(int.MaxValue, RankedScore(a)), Accuracy(a), a.Plays, a.TotalScore, order.IndexOf(a) + 1, avatar);
        }

        IEnumerable<PlayRecord> RankedBest(Account a)
        {
            return best.Where(r => r.Player == a.Name && maps.Any(m => m.Md5 == r.Fields[0] && m.Status == Ranked));
        }

        long RankedScore(Account a)
        {
            return RankedBest(a).Sum(r => r.Total);
        }

        /// <summary>
        /// Fields 3 to 6 are the 50, 100, 300 and miss counts.
        /// </summary>
        double Accuracy(Account a)
        {
            List<double> acc = RankedBest(a).Select(r =>
            {
                int[] n = r.Fields.Skip(3).Take(4).Select(int.Parse).ToArray();
                int all = n[0] + n[1] + n[2] + n[3];
                return all == 0 ? 0 : (n[0] * 50 + n[1] * 100 + n[2] * 300) / (300.0 * all);
            }).ToList();
            return acc.Count == 0 ? 0 : Math.Round(acc.Average(), 4);
        }

        int StatusOf(string checksum, string fileName)
        {
            MapFile m = maps.FirstOrDefault(x => x.Md5 == checksum);
            if (m != null)
                return maps.Last(x => x.Name.Equals(m.Name, StringComparison.OrdinalIgnoreCase)) == m ? m.Status : UpdateAvailable;
            if (fileName != null && maps.Any(x => x.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase)))
                return UpdateAvailable;
            return NotSubmitted;
        }

        /// <summary>
        /// The status line, then each player's best pass, highest first:
        /// player|score|combo|50|100|300|miss|katu|geki|perfect|mods|yyyyMMddHHmmss
        /// </summary>
        string Scores(string checksum, string fileName)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(StatusOf(checksum, fileName)).Append('\n');
            foreach (PlayRecord r in best.Where(x => x.Fields[0] == checksum).OrderByDescending(x => x.Total))
                sb.Append(r.Player).Append('|').Append(string.Join("|", r.Fields.Skip(1).Take(11))).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Score line: checksum|score|combo|50|100|300|miss|katu|geki|perfect|mods|yyyyMMddHHmmss|pass
        /// </summary>
        string Submit(Account a, string line, byte[] replay)
        {
            string[] f = line.Trim().Split('|');
            if (f.Length != 13)
                throw new HttpError(400, "bad score");
            if (StatusOf(f[0], null) != Ranked)
                throw new HttpError(404, "beatmap not ranked");

            a.Plays++;
            a.TotalScore += long.Parse(f[1]);
            if (f[12] != "1")
                return "ok";

            PlayRecord old = best.FirstOrDefault(r => r.Player == a.Name && r.Fields[0] == f[0]);
            if (old == null || old.Total < long.Parse(f[1]))
            {
                best.Remove(old);
                best.Add(new PlayRecord { Player = a.Name, Fields = f, Replay = replay });
            }
            return "ok";
        }

        string Rate(Account a, string checksum, string vote)
        {
            if (!maps.Any(x => x.Md5 == checksum))
                throw new HttpError(404, "unknown beatmap");
            if (a.Rated.Contains(checksum))
                return "no";
            if (vote == null)
                return "ok";
            int v = int.Parse(vote);
            if (v < 1 || v > 10)
                throw new HttpError(400, "bad vote");
            a.Rated.Add(checksum);
            return "ok";
        }

        void Upload(byte[] osz)
        {
            using (ZipArchive zip = new ZipArchive(new MemoryStream(osz)))
                foreach (ZipArchiveEntry e in zip.Entries)
                    if (e.Name.EndsWith(".osu", StringComparison.OrdinalIgnoreCase))
                        using (Stream s = e.Open())
                        {
                            MemoryStream ms = new MemoryStream();
                            s.CopyTo(ms);
                            AddMap(e.Name, ms.ToArray(), Pending);
                        }
        }

        void AddMap(string name, byte[] content, int status)
        {
            maps.Add(new MapFile { Name = name, Data = content, Md5 = Md5(content), Status = status });
        }

        static Dictionary<string, byte[]> Multipart(string contentType, byte[] body)
        {
            Dictionary<string, byte[]> parts = new Dictionary<string, byte[]>();
            int b = contentType == null ? -1 : contentType.IndexOf("boundary=");
            if (b < 0)
                throw new HttpError(400, "not multipart");
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + contentType.Substring(b + 9).Trim('"'));

            int pos = IndexOf(body, delimiter, 0);
            while (pos >= 0)
            {
                int start = pos + delimiter.Length;
                if (start + 2 > body.Length || body[start] == '-' && body[start + 1] == '-')
                    break;
                int headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                int next = IndexOf(body, delimiter, headEnd);
                if (headEnd < 0 || next < 0)
                    break;
                string head = Encoding.UTF8.GetString(body, start, headEnd - start);
                int n = head.IndexOf("name=\"");
                if (n >= 0)
                {
                    string name = head.Substring(n + 6, head.IndexOf('"', n + 6) - n - 6);
                    int contentStart = headEnd + 4;
                    int contentEnd = next - 2;
                    byte[] content = new byte[Math.Max(0, contentEnd - contentStart)];
                    Buffer.BlockCopy(body, contentStart, content, 0, content.Length);
                    parts[name] = content;
                }
                pos = next;
            }
            return parts;
        }

        static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            if (from < 0) return -1;
            for (int i = from; i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }
    }
}
