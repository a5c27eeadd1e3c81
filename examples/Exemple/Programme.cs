using System;
using RepGestionBase;
using sydaZo.PrestaShop;
using sydaZo.PrestaShop.LinkApi;

namespace Exemple
{
    /// <summary>
    /// Exemple d'utilisation. La base est donnée par --db "chaîne de connexion" ou la variable GESTION_DB.
    ///   Exemple.exe sync &lt;no_si_site&gt; [--resync]   synchronise le site avec sa boutique PrestaShop
    /// </summary>
    internal static class Programme
    {
        private static int Main(string[] args)
        {
            var db = Environment.GetEnvironmentVariable("GESTION_DB");
            var i = Array.IndexOf(args, "--db");
            if (i >= 0 && i + 1 < args.Length)
                db = args[i + 1];
            if (string.IsNullOrEmpty(db) || args.Length < 2)
            {
                Console.Error.WriteLine("usage : Exemple.exe sync <no_si_site> [--resync] [--db \"Host=…;Database=…\"]");
                return 2;
            }
            var ctx = new ContexteMetier(db);
            switch (args[0])
            {
                case "sync":
                    var conf = PrestaShopWebSiteConfiguration.Load(ctx, long.Parse(args[1]));
                    var lien = new LinkApi(ctx, conf);
                    lien.Sync(ctx, Array.IndexOf(args, "--resync") >= 0);
                    Console.WriteLine("Envoyé : {0} octets, reçu : {1} octets", lien.StatsSent, lien.StatsReceive);
                    return 0;
            }
            Console.Error.WriteLine("mode inconnu : " + args[0]);
            return 2;
        }
    }
}
