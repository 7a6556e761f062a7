-- Example data for the README's start command: client 1 with two accounts, their keywords and
-- queued tweets. The Twitter service stand-in is seeded with the same accounts (twitter.seed).
INSERT INTO twitter_acc (accid, clientid, tuser, tpass, daycount) VALUES
    (1, 1, 'coffeeshop', 'secret1', 0),
    (2, 1, 'bakery', 'secret2', 0);
INSERT INTO tweet_keyword (kid, accid, keyword, type, follow, keydaycount) VALUES
    (1, 1, 'espresso', 'keyword', 20, 0),
    (2, 2, 'breadlover', 'tuser', 20, 0);
INSERT INTO tweet_queue (tid, accid, tweets, sent) VALUES
    (1, 1, 'Fresh espresso all day', 0),
    (2, 2, 'Sourdough is out of the oven', 0);
