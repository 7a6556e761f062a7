using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Autotweeting;
using Xunit;

namespace AutoTwitter.Tests
{
    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }

    /// <summary>
    /// Starts the SQL Server and Twitter service stand-ins with the tests' data, one client id a
    /// scenario, and starts AutoTwitter for a client as its Main does.
    /// </summary>
    public class StandIns : IDisposable
    {
        const int TwitterPort = 18089;
        readonly List<Process> processes = new List<Process>();
        readonly List<string> twitterLines = new List<string>();
        readonly string folder = Path.Combine(Path.GetTempPath(), "autotwitter-tests-" + Guid.NewGuid().ToString("N"));

        public StandIns()
        {
            Directory.CreateDirectory(folder);
            string root = Root();

            StringBuilder seed = new StringBuilder();
            foreach (string name in "tw1 tw2 tw3 f1 celeb c1 c2 a1 a2 a3 a4 g1 gx p1 p2 q1 q2 r1 u1 u2 x1 x2 x3 y1 y2".Split(' '))
            {
                seed.AppendLine("account " + name + " pw");
            }
            seed.AppendLine("follow f1 a2\nfollow a2 f1\nfollow c1 celeb\nfollow c2 celeb");
            seed.AppendLine("status a1 zebracakes for tea\nstatus a2 more zebracakes\nstatus a3 zebracakes!\nstatus a4 zebracakes again");
            for (int i = 0; i < 2100; i++)
            {
                seed.AppendLine("account n" + i + " pw\nfollow g1 n" + i + (i < 1000 ? "\nfollow n" + i + " g1" : ""));
            }
            seed.AppendLine("status gx gatekeyword here");
            seed.AppendLine("status q1 pineapplepizza tonight\nstatus r1 mangochutney recipe\nstatus q2 pineapplepizza is fine");
            seed.AppendLine("follow u1 x1\nfollow u1 x2\nfollow u1 x3\nfollow x1 u1\nfollow y1 u1\nfollow u2 y1\nfollow u2 y2\nfollow y2 u2");
            File.WriteAllText(Path.Combine(folder, "twitter.seed"), seed.ToString());

            File.WriteAllText(Path.Combine(folder, "data.sql"), @"
INSERT INTO twitter_acc (accid, clientid, tuser, tpass, daycount) VALUES
    (101, 10, 'tw1', 'pw', 0), (111, 11, 'tw2', 'pw', 0), (121, 12, 'tw3', 'pw', 0),
    (201, 20, 'f1', 'pw', 0), (211, 21, 'g1', 'pw', 7), (221, 22, 'p1', 'pw', 0), (222, 22, 'p2', 'pw', 0),
    (301, 30, 'u1', 'pw', 0), (302, 30, 'u2', 'pw', 0), (1001, 100, 'dbuser1', 'pw', 3), (1002, 100, 'dbuser2', 'pw', 4);
INSERT INTO tweet_keyword (kid, accid, keyword, type, follow, keydaycount) VALUES
    (2001, 201, 'celeb', 'tuser', 10, 0), (2002, 201, 'zebracakes', 'keyword', 2, 0), (2101, 211, 'gatekeyword', 'keyword', 10, 0),
    (2201, 221, 'pineapplepizza', 'keyword', 5, 0), (2202, 222, 'mangochutney', 'keyword', 5, 0), (10001, 1001, 'dbkeyword', 'keyword', 1, 0);
INSERT INTO tweet_queue (tid, accid, tweets, sent) VALUES (1, 101, 'first tweet', 0), (2, 101, 'second tweet', 0);
");

            SqlConnectionStringBuilder connection = new SqlConnectionStringBuilder(ConfigurationManager.AppSettings["Connection"]);
            Start(root, "SqlServer", connection.DataSource.Split(',')[1] + " \"" + Path.Combine(folder, "test.sqlite") + "\" \"" +
                Path.Combine(root, "Autotweeting", "schema.sql") + "\" \"" + Path.Combine(folder, "data.sql") + "\"", null);
            Start(root, "TwitterService", TwitterPort + " \"" + Path.Combine(folder, "twitter.seed") + "\"", twitterLines);
            // Mono's web requests, the search feed's included, go through this proxy.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + TwitterPort + "/");
        }

        void Start(string root, string name, string arguments, List<string> lines)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(root, "stubs", name, "bin", name + ".dll") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            Process process = Process.Start(start);
            processes.Add(process);
            string first = process.StandardOutput.ReadLine();
            Assert.True(first != null && first.Contains("stand-in on"), name + " did not start");
            new Thread(() =>
            {
                for (string line; (line = process.StandardOutput.ReadLine()) != null;)
                {
                    if (lines != null)
                    {
                        lock (lines)
                        {
                            lines.Add(line);
                        }
                    }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The changes that the Twitter service has printed: "status NAME: TEXT", "follow A -> B",
        /// "unfollow A -> B". They come in a little after the change, so tests wait for theirs.
        /// </summary>
        public List<string> TwitterChanges()
        {
            lock (twitterLines)
            {
                return twitterLines.ToList();
            }
        }

        /// <summary>
        /// Writes client.resources for the client beside the program (here the test host), runs
        /// Program.Main on its own thread and returns the form once its Load handler has read the
        /// client id; the file stays for the Start item until the next start or the end.
        /// </summary>
        public Form StartAutoTwitter(long clientid)
        {
            string resources = Application.StartupPath + "//client.resources";
            using (ResourceWriter writer = new ResourceWriter(resources))
            {
                writer.AddResource("tclient-id", clientid.ToString());
            }
            MethodInfo main = typeof(Autotweeting.AutoTwitter).Assembly.GetType("Autotweeting.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            Thread ui = new Thread(() => main.Invoke(null, null)) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Form form = null;
            WaitFor(() => (form = Application.OpenForms.OfType<Autotweeting.AutoTwitter>().FirstOrDefault(f => Field<string>(f, "clientid") == clientid.ToString())) != null);
            return form;
        }

        /// <summary>
        /// The repository's root: the first folder above the tests' output that holds stubs/.
        /// </summary>
        public static string Root()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root);
            }
            return root;
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        /// <summary>
        /// The lines of one of the form's lists, as "first column | second column". Under Mono a
        /// list on a tab never shown has no handle, so the workers add its lines on their own
        /// threads; a read that meets a line half added, or the list changing, is made again.
        /// </summary>
        public static List<string> Lines(Form form, string listView)
        {
            while (true)
            {
                try
                {
                    return (List<string>)form.Invoke(new Func<List<string>>(() =>
                        Field<ListView>(form, listView).Items.Cast<ListViewItem>().Select(i => i.Text + " | " + i.SubItems[1].Text).ToList()));
                }
                catch (Exception e) when (e is ArgumentOutOfRangeException || e is InvalidOperationException)
                {
                    Thread.Sleep(50);
                }
            }
        }

        public static void WaitFor(Func<bool> condition)
        {
            for (DateTime end = DateTime.Now.AddSeconds(60); !condition(); Thread.Sleep(200))
            {
                Assert.True(DateTime.Now < end, "timed out");
            }
        }

        /// <summary>
        /// Runs a query with parameters against the SQL Server stand-in; one string a row.
        /// </summary>
        public static List<string> Query(string sql, params object[] values)
        {
            using (SqlConnection connection = new SqlConnection(ConfigurationManager.AppSettings["Connection"]))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                connection.Open();
                List<string> rows = new List<string>();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(string.Join(" ", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
                    }
                }
                return rows;
            }
        }

        public void Dispose()
        {
            File.Delete(Application.StartupPath + "//client.resources");
            foreach (Process process in processes)
            {
                process.Kill();
            }
        }
    }
}
