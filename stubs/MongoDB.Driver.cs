// Stand-in for the part of the MongoDB C# driver (1.x) that ConfigurationService uses: building a
// mongodb:// connection URL. No MongoDB server is reached; the databases are the in-memory ones
// of Pulse.Data.
namespace MongoDB.Driver
{
    public class MongoServerAddress
    {
        public MongoServerAddress(string host)
        {
            Host = host;
        }

        public string Host { get; private set; }
    }

    public class MongoCredentials
    {
        public MongoCredentials(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; private set; }
        public string Password { get; private set; }
    }

    public class MongoUrlBuilder
    {
        public MongoServerAddress Server { get; set; }
        public string DatabaseName { get; set; }
        public MongoCredentials DefaultCredentials { get; set; }

        public override string ToString()
        {
            string credentials = DefaultCredentials == null ? ""
                : System.Uri.EscapeDataString(DefaultCredentials.Username) + ":" + System.Uri.EscapeDataString(DefaultCredentials.Password) + "@";
            return "mongodb://" + credentials + Server.Host + "/" + DatabaseName;
        }
    }
}
