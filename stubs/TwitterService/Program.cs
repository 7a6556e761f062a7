/*
 * Stand-in for the Twitter service, which can't be had here: a small HTTP server on 127.0.0.1 that
 * the Twitterizer.Framework stand-in and AutoTwitter's search feed reach through http_proxy (the
 * requests arrive in proxy form, the full URL on the request line). It keeps accounts, who follows
 * whom and the posted statuses, loaded at start from a seed file, and prints one line a change.
 *
 * Usage: TwitterService PORT SEED-FILE
 * Seed lines: "account NAME PASSWORD", "follow NAME OTHER" (NAME follows OTHER), "status NAME TEXT".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

static class Program
{
    const int PageSize = 100;
    static readonly Dictionary<string, string> passwords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    static readonly List<KeyValuePair<string, string>> follows = new List<KeyValuePair<string, string>>();
    static readonly List<KeyValuePair<string, string>> statuses = new List<KeyValuePair<string, string>>();

    static void Main(string[] args)
    {
        foreach (string line in File.ReadAllLines(args[1]))
        {
            string[] part = line.Split(' ', 3);
            switch (part[0])
            {
                case "account": passwords[part[1]] = part[2]; break;
                case "follow": follows.Add(new KeyValuePair<string, string>(part[1], part[2])); break;
                case "status": statuses.Add(new KeyValuePair<string, string>(part[1], part[2])); break;
            }
        }
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("Twitter service stand-in on 127.0.0.1:" + args[0] + ", " + passwords.Count + " accounts");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() =>
            {
                // A client that leaves before its answer, such as a start script's port probe, ends
                // only its own thread.
                try
                {
                    Serve(client);
                }
                catch (IOException)
                {
                }
            }) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        // Each connection serves exactly one request and is then closed; the reply headers say so.
        using (client)
        {
            NetworkStream stream = client.GetStream();
            string[] request = ReadLine(stream).Split(' ');
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string line; (line = ReadLine(stream)).Length > 0;)
            {
                headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
            }
            if (headers.ContainsKey("Expect"))
            {
                Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            }
            byte[] body = new byte[headers.TryGetValue("Content-Length", out string length) ? int.Parse(length) : 0];
            for (int read = 0; read < body.Length;)
            {
                read += stream.Read(body, read, body.Length - read);
            }

            int status = 200;
            string answer;
            try
            {
                lock (passwords)
                {
                    answer = Answer(request[0], new Uri(request[1], UriKind.RelativeOrAbsolute), headers, Encoding.UTF8.GetString(body));
                }
            }
            catch (Exception ex)
            {
                // Any failure other than authentication or an unknown name, path or key gives 403.
                // The body is the exception's text as plain text, not Twitter's XML error
                // document.
                status = ex is UnauthorizedAccessException ? 401 : ex is KeyNotFoundException ? 404 : 403;
                answer = ex.Message;
            }
            byte[] content = Encoding.UTF8.GetBytes(answer);
            // Mono reads Proxy-Connection, not Connection, on an answer that came through a proxy.
            Write(stream, "HTTP/1.1 " + status + (status == 200 ? " OK" : " Error") + "\r\nContent-Type: " + (status == 200 ? "application/xml" : "text/plain") +
                "; charset=utf-8\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\nProxy-Connection: close\r\n\r\n");
            stream.Write(content, 0, content.Length);
        }
    }

    static string ReadLine(Stream stream)
    {
        StringBuilder line = new StringBuilder();
        for (int c; (c = stream.ReadByte()) != '\n' && c >= 0;)
        {
            if (c != '\r') line.Append((char)c);
        }
        return line.ToString();
    }

    static void Write(Stream stream, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    static string Answer(string method, Uri url, Dictionary<string, string> headers, string body)
    {
        Dictionary<string, string> query = Form(url.Query.TrimStart('?'));
        if (url.Host == "search.twitter.com" && url.AbsolutePath == "/search.atom")
        {
            // A search without a page parameter fails with 404 here, because query["page"] throws;
            // Twitter's search defaults to the first page.
            return Search(query["q"], int.Parse(query["page"]));
        }

        string user = SignedIn(headers);
        string path = url.AbsolutePath;
        if (method == "POST" && path == "/statuses/update.xml")
        {
            string text = Form(body)["status"];
            statuses.Add(new KeyValuePair<string, string>(user, text));
            Console.WriteLine("status " + user + ": " + text);
            // The answer holds only the text and the author's screen name. Twitter also returns
            // the id, creation time and other fields for a posted status.
            return new XElement("status", new XElement("text", text), new XElement("user", new XElement("screen_name", user))).ToString();
        }
        if (method == "POST" && path.StartsWith("/friendships/"))
        {
            string other = Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(path));
            Known(other);
            KeyValuePair<string, string> edge = follows.FirstOrDefault(f => Same(f.Key, user) && Same(f.Value, other));
            if (path.StartsWith("/friendships/create/"))
            {
                if (Same(user, other)) throw new InvalidOperationException("You can't follow yourself.");
                if (edge.Key != null) throw new InvalidOperationException(user + " already follows " + other);
                follows.Add(new KeyValuePair<string, string>(user, other));
                Console.WriteLine("follow " + user + " -> " + other);
            }
            else
            {
                if (edge.Key == null) throw new InvalidOperationException(user + " does not follow " + other);
                follows.Remove(edge);
                Console.WriteLine("unfollow " + user + " -> " + other);
            }
            return new XElement("user", new XElement("screen_name", other)).ToString();
        }
        if (method == "GET" && (path == "/statuses/followers.xml" || path == "/statuses/friends.xml"))
        {
            string name = query.TryGetValue("screen_name", out string screenName) ? Known(screenName) : user;
            List<string> names = path.Contains("followers")
                ? follows.Where(f => Same(f.Value, name)).Select(f => f.Key).ToList()
                : follows.Where(f => Same(f.Key, name)).Select(f => f.Value).ToList();
            // Cursor -1 is the first page, 0 the end; any other cursor is the index of a page's first name.
            long cursor = long.Parse(query["cursor"]);
            int start = cursor == -1 ? 0 : cursor == 0 ? names.Count : (int)cursor;
            List<string> page = names.Skip(start).Take(PageSize).ToList();
            long next = start + PageSize < names.Count ? start + PageSize : 0;
            return new XElement("users_list",
                new XElement("users", page.Select(n => new XElement("user", new XElement("screen_name", n)))),
                new XElement("next_cursor", next)).ToString();
        }
        throw new KeyNotFoundException("no such method: " + method + " " + path);
    }

    /// <summary>
    /// The Atom feed of the statuses whose text holds the word, a page of 100, each with its author.
    /// </summary>
    static string Search(string word, int page)
    {
        XNamespace atom = "http://www.w3.org/2005/Atom";
        // Every entry's published and updated times are the time of the request, not when the
        // status was posted.
        string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        // Matches are a plain case-insensitive substring test with no query operators, and they
        // come oldest first, in seed-then-post order. Twitter search returns the newest first.
        IEnumerable<int> found = Enumerable.Range(0, statuses.Count)
            .Where(i => statuses[i].Value.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
            .Skip((page - 1) * PageSize).Take(PageSize);
        return new XElement(atom + "feed",
            new XElement(atom + "id", "tag:search.twitter.com,2005:search/" + word),
            new XElement(atom + "link", new XAttribute("type", "text/html"), new XAttribute("href", "http://search.twitter.com/search?q=" + Uri.EscapeDataString(word)), new XAttribute("rel", "alternate")),
            new XElement(atom + "title", word + " - Twitter Search"),
            new XElement(atom + "updated", now),
            found.Select(i => new XElement(atom + "entry",
                new XElement(atom + "id", "tag:search.twitter.com,2005:" + (i + 1)),
                new XElement(atom + "published", now),
                new XElement(atom + "link", new XAttribute("type", "text/html"), new XAttribute("href", "http://twitter.com/" + statuses[i].Key + "/statuses/" + (i + 1)), new XAttribute("rel", "alternate")),
                new XElement(atom + "title", statuses[i].Value),
                new XElement(atom + "content", new XAttribute("type", "html"), statuses[i].Value),
                new XElement(atom + "updated", now),
                new XElement(atom + "author",
                    new XElement(atom + "name", statuses[i].Key),
                    new XElement(atom + "uri", "http://twitter.com/" + statuses[i].Key))))).ToString();
    }

    /// <summary>
    /// The account named by the Basic authorization header, when its password matches.
    /// </summary>
    static string SignedIn(Dictionary<string, string> headers)
    {
        if (headers.TryGetValue("Authorization", out string authorization) && authorization.StartsWith("Basic "))
        {
            string[] login = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':', 2);
            if (passwords.TryGetValue(login[0], out string password) && password == login[1])
            {
                return login[0];
            }
        }
        throw new UnauthorizedAccessException("Could not authenticate you.");
    }

    static string Known(string name)
    {
        if (!passwords.ContainsKey(name)) throw new KeyNotFoundException("Not found: " + name);
        return name;
    }

    static bool Same(string a, string b)
    {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    static Dictionary<string, string> Form(string text)
    {
        return text.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
            .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
    }
}
