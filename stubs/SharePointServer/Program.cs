// Stand-in for a SharePoint site, written from the add-on's calls: the console program.
//   mono SharePointServer.exe --port N --site FOLDER --user U --password P
//                             [--client-id C --client-secret S --realm R] [--quiet]
// It prints the site URL and serves until stopped (Ctrl+C or end of the process).
using System;
using System.Threading;

namespace SharePointStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var options = new SharePointServerOptions { Log = Console.Out };
            for (int i = 0; i < args.Length; i++)
            {
                string Next()
                {
                    if (i + 1 >= args.Length)
                        throw new ArgumentException("A value must follow " + args[i] + ".");
                    return args[++i];
                }

                try
                {
                    switch (args[i])
                    {
                        case "--port": options.Port = int.Parse(Next()); break;
                        case "--site": options.SiteFolder = Next(); break;
                        case "--user": options.User = Next(); break;
                        case "--password": options.Password = Next(); break;
                        case "--client-id": options.ClientId = Next(); break;
                        case "--client-secret": options.ClientSecret = Next(); break;
                        case "--realm": options.Realm = Next(); break;
                        case "--quiet": options.Log = null; break;
                        default: return Usage("Unknown argument: " + args[i]);
                    }
                }
                catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is OverflowException)
                {
                    return Usage(ex.Message);
                }
            }
            if (string.IsNullOrEmpty(options.SiteFolder))
                return Usage("--site is required.");

            var stopped = new ManualResetEvent(false);
            using (var server = new SharePointServer(options).Start())
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stopped.Set();
                };
                Console.WriteLine("SharePoint stand-in: site " + server.SiteUrl + " from " + System.IO.Path.GetFullPath(options.SiteFolder));
                if (!string.IsNullOrEmpty(options.Realm))
                    Console.WriteLine("SharePoint stand-in: token URL " + server.TokenUrl);
                Console.Out.Flush();
                stopped.WaitOne();
            }
            return 0;
        }

        private static int Usage(string problem)
        {
            Console.Error.WriteLine(problem);
            Console.Error.WriteLine("usage: SharePointServer.exe --port N --site FOLDER --user U --password P [--client-id C --client-secret S --realm R] [--quiet]");
            return 2;
        }
    }
}
