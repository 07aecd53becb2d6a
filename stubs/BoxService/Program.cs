// Stand-in for the Box service: the command line that runs it until stopped.
using System;
using System.Threading;

namespace BoxService
{
    public static class Program
    {
        /// <summary>mono BoxService.exe [--port 5080] [--longpoll-port 5081] [--data folder] [--web-login login] [--token-lifetime s] [--longpoll-timeout s]</summary>
        public static int Main(string[] args)
        {
            int port = 5080, pollPort = 5081;
            string data = "box-data", login = null;
            int? lifetime = null, timeout = null;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string value = i + 1 < args.Length ? args[++i] : throw new ArgumentException(args[i] + " needs a value");
                    switch (args[i - 1])
                    {
                        case "--port": port = int.Parse(value); break;
                        case "--longpoll-port": pollPort = int.Parse(value); break;
                        case "--data": data = value; break;
                        case "--web-login": login = value; break;
                        case "--token-lifetime": lifetime = int.Parse(value); break;
                        case "--longpoll-timeout": timeout = int.Parse(value); break;
                        default: throw new ArgumentException("Unknown option " + args[i - 1]);
                    }
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("usage: BoxService.exe [--port 5080] [--longpoll-port 5081] [--data <folder>] [--web-login <login>] [--token-lifetime <s>] [--longpoll-timeout <s>]");
                return 2;
            }
            var server = new BoxServer(port, pollPort, data);
            if (login != null) server.WebLogin = login;
            if (lifetime.HasValue) server.TokenLifetime = lifetime.Value;
            if (timeout.HasValue) server.LongPollTimeout = timeout.Value;
            server.Start();
            Console.WriteLine("Box service stand-in at {0} (long-poll port {1}, data {2}, signed in on the web: {3})", server.BaseUrl, server.LongPollPort, server.DataFolder, server.WebLogin);
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Dispose();
            return 0;
        }
    }
}
