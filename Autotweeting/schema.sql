-- Schema of the AutoTwitter database: the tables and the stored procedures that AutoTwitter calls
-- through clsDatabase, and tweet_aflog, which its bulk copies fill. Procedure bodies keep to plain
-- SELECT and UPDATE, which SQL Server and the SQL Server stand-in in stubs/ both run.

-- The client's Twitter accounts; daycount is how many follows the account has made today.
CREATE TABLE twitter_acc (
    accid BIGINT NOT NULL PRIMARY KEY,
    clientid BIGINT NOT NULL,
    tuser NVARCHAR(50) NOT NULL,
    tpass NVARCHAR(50) NOT NULL,
    daycount BIGINT NOT NULL DEFAULT 0
)
GO
-- What an account follows: type 'keyword' (authors found by search) or 'tuser' (the user named
-- in keyword and that user's followers); follow is the row's limit, keydaycount its count.
CREATE TABLE tweet_keyword (
    kid BIGINT NOT NULL PRIMARY KEY,
    accid BIGINT NOT NULL,
    keyword NVARCHAR(100) NOT NULL,
    type NVARCHAR(10) NOT NULL,
    follow INT NOT NULL,
    keydaycount BIGINT NOT NULL DEFAULT 0
)
GO
-- Queued tweets, posted in tid order; sent is set when AutoTweet hands one out.
CREATE TABLE tweet_queue (
    tid BIGINT NOT NULL PRIMARY KEY,
    accid BIGINT NOT NULL,
    tweets NVARCHAR(140) NOT NULL,
    sent BIT NOT NULL DEFAULT 0
)
GO
-- Follow ("F") and unfollow ("UF") history, written by bulk copy in this column order.
CREATE TABLE tweet_aflog (
    username NVARCHAR(50) NOT NULL,
    fdate DATETIME NOT NULL,
    clientid BIGINT NOT NULL,
    ftype NVARCHAR(2) NOT NULL
)
GO
-- The client's oldest queued tweet not yet sent, with its account, which is then marked sent.
CREATE PROCEDURE AutoTweet @clientid BIGINT AS
SELECT a.tuser, a.tpass, q.tweets FROM tweet_queue q JOIN twitter_acc a ON a.accid = q.accid
WHERE q.tid = (SELECT MIN(q2.tid) FROM tweet_queue q2 JOIN twitter_acc a2 ON a2.accid = q2.accid WHERE a2.clientid = @clientid AND q2.sent = 0);
UPDATE tweet_queue SET sent = 1
WHERE tid = (SELECT MIN(q2.tid) FROM tweet_queue q2 JOIN twitter_acc a2 ON a2.accid = q2.accid WHERE a2.clientid = @clientid AND q2.sent = 0);
GO
CREATE PROCEDURE autofollow_twitteracc @clientid BIGINT AS
SELECT accid, tuser, tpass, daycount FROM twitter_acc WHERE clientid = @clientid ORDER BY accid;
GO
CREATE PROCEDURE AutoFollow @taccid BIGINT, @clientid BIGINT AS
SELECT k.kid, k.keyword, k.type, k.follow, k.keydaycount, a.tuser, a.tpass
FROM tweet_keyword k JOIN twitter_acc a ON a.accid = k.accid
WHERE k.accid = @taccid AND a.clientid = @clientid ORDER BY k.kid;
GO
CREATE PROCEDURE Twitter_AfollowUpdate @taccid BIGINT, @daycount BIGINT AS
UPDATE twitter_acc SET daycount = @daycount WHERE accid = @taccid;
GO
CREATE PROCEDURE keyword_update @kid BIGINT, @daycount BIGINT AS
UPDATE tweet_keyword SET keydaycount = @daycount WHERE kid = @kid;
GO
CREATE PROCEDURE AutoUNfollow_twitteracc @clientid BIGINT AS
SELECT tuser, tpass FROM twitter_acc WHERE clientid = @clientid ORDER BY accid;
GO
