/*
 * Starts AutoTwitter through the shared StandIns fixture for one seeded client id per test, then
 * polls the Twitter service's printed changes, the form's list views and database rows until the
 * effects of the workers' first pass appear. Each test uses a client id of its own, so the
 * accounts and rows that one scenario changes are not read by another. Follow and unfollow lines
 * are compared in the order the service printed them, while Logged sorts tweet_aflog usernames
 * alphabetically, so the two lists of one test can differ in order.
 */
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DBTransact;
using Xunit;
using static AutoTwitter.Tests.StandIns;

namespace AutoTwitter.Tests
{
    /// <summary>
    /// AutoTwitter started as Main starts it, for one client of the test data a scenario; each test
    /// looks at the first pass of the workers, before any of them sleeps.
    /// </summary>
    [Collection("stand-ins")]
    public class AutoTwitterTests
    {
        readonly StandIns standIns;

        public AutoTwitterTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        [Fact]
        public void AutoTweetPostsTheOldestQueuedTweetFirst()
        {
            Form form = standIns.StartAutoTwitter(10);

            WaitFor(() => standIns.TwitterChanges().Contains("status tw1: first tweet"));
            // The list shows a lower-case "autotweet" for a post, unlike the capitalised
            // sleep-mode line of the empty-queue test.
            WaitFor(() => Lines(form, "listView1").Contains("autotweet | first tweet"));
            // Both tweets were queued unsent, but the first pass posts only the oldest one.
            Assert.DoesNotContain("status tw1: second tweet", standIns.TwitterChanges());
            clsDatabase db = new clsDatabase();
            db.AddStoreProcedureParam("@clientid", SqlDbType.BigInt, 10L);
            db.Open();
            // Client 10's seeded queue holds tid 1 and tid 2, so the second tweet leading what
            // AutoTweet returns shows that the posted tweet no longer leads the queue.
            Assert.Equal("second tweet", db.GetDataTable("AutoTweet", "queue").Rows[0]["tweets"]);
            db.Close();
        }

        [Fact]
        public void AutoTweetLogsSleepModeOnAnEmptyQueue()
        {
            Form form = standIns.StartAutoTwitter(11);

            // Client 11's account tw2 has no tweet_queue row, so the worker logs sleep mode and
            // posts nothing.
            WaitFor(() => Lines(form, "listView1").Contains("Autotweet | sleep mode"));
            Assert.DoesNotContain(standIns.TwitterChanges(), line => line.StartsWith("status tw2"));
        }

        /// <summary>
        /// f1 already follows a2; its 'tuser' row (limit 10) follows celeb and celeb's followers, and
        /// its keyword row (limit 2) then follows two of the authors of zebracakes and stops.
        /// </summary>
        [Fact]
        public void AutoFollowFollowsUsersAndKeywordAuthorsWithinTheRowLimits()
        {
            Form form = standIns.StartAutoTwitter(20);

            WaitFor(() => Logged(20, "F").Count > 0);
            // celeb and its followers c1 and c2 come from the 'tuser' row. The keyword row skips
            // a2, which f1 already follows, takes a1 and a3, and stops at its limit of 2 before
            // a4.
            Assert.Equal(new[] { "a1", "a3", "c1", "c2", "celeb" }, Logged(20, "F"));
            WaitFor(() => standIns.TwitterChanges().Count(line => line.StartsWith("follow f1 ")) >= 5);
            Assert.Equal(new[] { "follow f1 -> celeb", "follow f1 -> c1", "follow f1 -> c2", "follow f1 -> a1", "follow f1 -> a3" },
                standIns.TwitterChanges().Where(line => line.StartsWith("follow f1 ")));
            Assert.Contains("autofollow | Maximum Follow Reached-Autofollow stopped today", Lines(form, "listView3"));
            // Per-row counts: kid 2001 made 3 follows (celeb, c1, c2) and kid 2002 made 2. Their
            // sum, 5, is the account's daycount.
            Assert.Equal(new[] { "2001 3", "2002 2" }, Query("SELECT kid, keydaycount FROM tweet_keyword WHERE accid = @p0 ORDER BY kid", 201));
            Assert.Equal(new[] { "5" }, Query("SELECT daycount FROM twitter_acc WHERE accid = @p0", 201));
        }

        /// <summary>
        /// g1 follows 2100 and has 1000 followers, under 75%: it follows no one, and its day count is
        /// stored as it was.
        /// </summary>
        [Fact]
        public void AutoFollowSkipsAnAccountBelowTheRatioGate()
        {
            Form form = standIns.StartAutoTwitter(21);

            // Waiting for the end-sleep line makes the absence of follows below a check on a
            // finished pass.
            WaitFor(() => Lines(form, "listView3").Contains("Autofollow | end-sleep mode"));
            // 1000 followers / 2100 followed is about 47.6%, below the 75% gate.
            Assert.Contains("Autofollow | The twitter account doesn't have 75% of people following", Lines(form, "listView3"));
            Assert.DoesNotContain(standIns.TwitterChanges(), line => line.StartsWith("follow g1 "));
            Assert.Equal(new[] { "7" }, Query("SELECT daycount FROM twitter_acc WHERE accid = @p0", 211));
        }

        [Fact]
        public void AutoFollowFollowsEachAccountsOwnCandidates()
        {
            standIns.StartAutoTwitter(22);

            WaitFor(() => Logged(22, "F").Count > 0);
            WaitFor(() => standIns.TwitterChanges().Count(line => line.StartsWith("follow p")) >= 3);
            // p1's keyword pineapplepizza matches q1 and q2, and p2's mangochutney matches only
            // r1. Neither account follows the other's authors.
            Assert.Equal(new[] { "follow p1 -> q1", "follow p1 -> q2", "follow p2 -> r1" },
                standIns.TwitterChanges().Where(line => line.StartsWith("follow p")));
            // Each account's daycount matches its own follows: 2 for 221 and 1 for 222.
            Assert.Equal(new[] { "221 2", "222 1" }, Query("SELECT accid, daycount FROM twitter_acc WHERE clientid = @p0 ORDER BY accid", 22));
            Assert.Equal(new[] { "q1", "q2", "r1" }, Logged(22, "F"));
        }

        /// <summary>
        /// u1 follows x1 to x3 and only x1 follows back; u2 follows y1 and y2 and only y2 follows back,
        /// while y1 follows u1.
        /// </summary>
        [Fact]
        public void AutoUnfollowUnfollowsEachAccountsNonFollowers()
        {
            Form form = standIns.StartAutoTwitter(30);

            WaitFor(() => Logged(30, "UF").Count > 0);
            // u1 follows x1 to x3 but only x1 follows back, leaving x2 and x3. y1 is unfollowed by
            // u2 even though y1 follows u1, so followers are checked per account.
            Assert.Equal(new[] { "x2", "x3", "y1" }, Logged(30, "UF"));
            WaitFor(() => standIns.TwitterChanges().Count(line => line.StartsWith("unfollow u")) >= 3);
            Assert.Equal(new[] { "unfollow u1 -> x2", "unfollow u1 -> x3", "unfollow u2 -> y1" },
                standIns.TwitterChanges().Where(line => line.StartsWith("unfollow u")));
            Assert.Contains("Unfollow - y1 | completed", Lines(form, "listView2"));
        }

        [Fact]
        public void TrayAndMenusShowAndHideTheWindow()
        {
            Form form = standIns.StartAutoTwitter(12);
            NotifyIcon tray = Field<NotifyIcon>(form, "notifyIcon1");
            // Waiting for the first sleep line keeps the later count of 2 a sign that Start ran
            // the worker again.
            WaitFor(() => Lines(form, "listView1").Count(line => line == "Autotweet | sleep mode") == 1);

            // The handler is private, so reflection calls it with a left double-click on the
            // form's own thread.
            form.Invoke(new MethodInvoker(() => form.GetType().GetMethod("notifyIcon1_MouseDoubleClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(form, new object[] { tray, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) })));
            Assert.True((bool)form.Invoke(new System.Func<bool>(() => form.Visible)));
            Click(form, "autostartExitToolStripMenuItem");
            Assert.False((bool)form.Invoke(new System.Func<bool>(() => form.Visible)));
            Click(form, "autoTwitterToolStripMenuItem");
            // Maximizing needs a window manager, which Xvfb has not: only the showing is checked.
            Assert.True((bool)form.Invoke(new System.Func<bool>(() => form.Visible)));
            Click(form, "exitToolStripMenuItem");
            // Exit hides the tray icon as well as the window.
            Assert.False((bool)form.Invoke(new System.Func<bool>(() => form.Visible || tray.Visible)));

            Click(form, "startToolStripMenuItem");
            Assert.Contains("autotweet | started", Lines(form, "listView1"));
            WaitFor(() => Lines(form, "listView1").Count(line => line == "Autotweet | sleep mode") == 2);
        }

        /// <summary>
        /// ftype "F" rows are the follows and "UF" rows the unfollows, as these tests use them.
        /// </summary>
        static System.Collections.Generic.List<string> Logged(long clientid, string ftype)
        {
            return Query("SELECT username FROM tweet_aflog WHERE clientid = @p0 AND ftype = @p1 ORDER BY username", clientid, ftype);
        }

        static void Click(Form form, string item)
        {
            // The menu item is a private field, so it is read by reflection and clicked through
            // Invoke on the form's thread.
            form.Invoke(new MethodInvoker(() => Field<ToolStripMenuItem>(form, item).PerformClick()));
        }
    }
}
