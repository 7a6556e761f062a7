/*
 * Stand-in for the Twitterizer.Framework Twitter client library, which no registry serves. It holds
 * only the members that AutoTwitter calls, written from those calls. Each call is an HTTP request to
 * the twitter.com REST address with the account's name and password; the environment's http_proxy
 * points it at the Twitter service stand-in (stubs/TwitterService).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace Twitterizer.Framework
{
    /// <summary>
    /// One signed-in account; Status posts for it and User follows, unfollows and lists for it.
    /// </summary>
    public class Twitter
    {
        public Twitter(string username, string password) : this(username, password, null)
        {
        }

        public Twitter(string username, string password, string source)
        {
            TwitterRequest request = new TwitterRequest(username, password, source);
            Status = new TwitterStatusMethods(request);
            User = new TwitterUserMethods(request);
        }

        public TwitterStatusMethods Status { get; private set; }
        public TwitterUserMethods User { get; private set; }
    }

    public class TwitterStatusMethods
    {
        private readonly TwitterRequest request;

        internal TwitterStatusMethods(TwitterRequest request)
        {
            this.request = request;
        }

        /// <summary>
        /// Posts the text as a new status of the signed-in account.
        /// </summary>
        public void Update(string status)
        {
            request.Send("POST", "statuses/update.xml", "status=" + Uri.EscapeDataString(status));
        }
    }

    public class TwitterUserMethods
    {
        private readonly TwitterRequest request;

        internal TwitterUserMethods(TwitterRequest request)
        {
            this.request = request;
        }

        public void FollowUser(TwitterUser user)
        {
            request.Send("POST", "friendships/create/" + Uri.EscapeDataString(user.ScreenName) + ".xml", "");
        }

        public void UnFollowUser(TwitterUser user)
        {
            request.Send("POST", "friendships/destroy/" + Uri.EscapeDataString(user.ScreenName) + ".xml", "");
        }

        /// <summary>
        /// One page of the followers of the signed-in account, or of ScreenName when it is given.
        /// </summary>
        public TwitterUserCollection Followers(TwitterParameters parameters)
        {
            return List("statuses/followers.xml", parameters);
        }

        /// <summary>
        /// One page of the accounts that the signed-in account, or ScreenName, follows.
        /// </summary>
        public TwitterUserCollection Friends(TwitterParameters parameters)
        {
            return List("statuses/friends.xml", parameters);
        }

        private TwitterUserCollection List(string path, TwitterParameters parameters)
        {
            string query = "?cursor=" + (parameters.ContainsKey(TwitterParameterNames.CursorPosition) ? parameters[TwitterParameterNames.CursorPosition] : -1);
            if (parameters.ContainsKey(TwitterParameterNames.ScreenName))
            {
                query += "&screen_name=" + Uri.EscapeDataString(parameters[TwitterParameterNames.ScreenName].ToString());
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(request.Send("GET", path + query, null));
            TwitterUserCollection users = new TwitterUserCollection();
            foreach (XmlNode name in doc.SelectNodes("/users_list/users/user/screen_name"))
            {
                users.Add(new TwitterUser { ScreenName = name.InnerText });
            }
            users.NextCursor = long.Parse(doc.SelectSingleNode("/users_list/next_cursor").InnerText);
            return users;
        }
    }

    public class TwitterUser
    {
        public string ScreenName { get; set; }

        public override string ToString()
        {
            return ScreenName;
        }
    }

    /// <summary>
    /// One page of users; NextCursor is 0 on the last page.
    /// </summary>
    public class TwitterUserCollection : List<TwitterUser>
    {
        public long NextCursor { get; set; }
    }

    public enum TwitterParameterNames
    {
        ScreenName,
        CursorPosition
    }

    public class TwitterParameters : Dictionary<TwitterParameterNames, object>
    {
    }

    /// <summary>
    /// Sends one request with basic authentication; an error answer throws with the service's message.
    /// </summary>
    internal class TwitterRequest
    {
        private const string Address = "http://twitter.com/";
        private readonly string authorization;
        private readonly string source;

        public TwitterRequest(string username, string password, string source)
        {
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            this.source = source;
        }

        public string Send(string method, string path, string body)
        {
            HttpWebRequest web = (HttpWebRequest)WebRequest.Create(Address + path);
            web.Method = method;
            web.Headers[HttpRequestHeader.Authorization] = authorization;
            if (body != null)
            {
                if (source != null)
                {
                    body += (body.Length > 0 ? "&" : "") + "source=" + Uri.EscapeDataString(source);
                }
                byte[] data = Encoding.UTF8.GetBytes(body);
                web.ContentType = "application/x-www-form-urlencoded";
                web.ContentLength = data.Length;
                using (Stream stream = web.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            try
            {
                using (WebResponse response = web.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                {
                    throw;
                }
                using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                {
                    throw new WebException(reader.ReadToEnd(), ex);
                }
            }
        }
    }
}
