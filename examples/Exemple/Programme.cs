/*
 * Command-line entry point that builds one business context from a connection string and runs one
 * of three modes. The modes are a shop synchronisation that reports byte counts, a print through
 * the printer driver port, and a small window whose button opens the driver's settings. A --db
 * argument wins over the GESTION_DB variable. The exit code is 0 on success and 2 for a missing
 * connection string, no arguments or an unknown mode.
 */
using System;
using System.Windows.Forms;
using Port;
using RepGestionBase;
using RepGestionBase.Metier;
using sydaZo.PrestaShop;
using sydaZo.PrestaShop.LinkApi;

namespace Exemple
{
    /// <summary>
    /// Exemple d'utilisation. La base est donnée par --db "chaîne de connexion" ou la variable GESTION_DB.
    ///   Exemple.exe sync &lt;no_si_site&gt; [--resync]   synchronise le site avec sa boutique PrestaShop
    ///   Exemple.exe imprimer &lt;imprimante&gt; ticket|bon|test [&lt;no_ligvte|no_bon&gt;] [--email]
    ///                                              imprime (ou envoie par e-mail) par le port imprimante
    ///   Exemple.exe reglages                        ouvre une fenêtre dont le bouton règle le port imprimante
    /// </summary>
    internal static class Programme
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Sets the default culture for threads that have not set their own, so numbers and
            // dates are formatted with the loaded resources' culture.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = LoadResources.LoadPack.CurrentCulture;
            var db = Environment.GetEnvironmentVariable("GESTION_DB");
            var i = Array.IndexOf(args, "--db");
            // A --db with nothing after it is ignored, and the variable's value stays.
            if (i >= 0 && i + 1 < args.Length)
                db = args[i + 1];
            if (string.IsNullOrEmpty(db) || args.Length < 1)
            {
                Console.Error.WriteLine("usage : Exemple.exe sync <no_si_site> [--resync] | imprimer <imprimante> ticket|bon|test [<no>] [--email] | reglages  [--db \"Host=…;Database=…\"]");
                return 2;
            }
            var ctx = new ContexteMetier(db);
            switch (args[0])
            {
                case "sync":
                    // Arguments after the mode are not checked: a missing or non-numeric one makes
                    // long.Parse or the array index throw, which ends the program unhandled.
                    var conf = PrestaShopWebSiteConfiguration.Load(ctx, long.Parse(args[1]));
                    var lien = new LinkApi(ctx, conf);
                    lien.Sync(ctx, Array.IndexOf(args, "--resync") >= 0);
                    Console.WriteLine("Envoyé : {0} octets, reçu : {1} octets", lien.StatsSent, lien.StatsReceive);
                    return 0;
                case "imprimer":
                    var port = new TOptionPrinterDriver() { PrinterName = args[1], Email = Array.IndexOf(args, "--email") >= 0 };
                    if (args[2] == "ticket")
                        port.PrintTicket(ctx, long.Parse(args[3]), false);
                    else if (args[2] == "bon")
                        port.PrintBon(ctx, MetierBon.Load(ctx, long.Parse(args[3])), "");
                    else
                        port.TestImpressionTicket(ctx);
                    Console.WriteLine("Imprimé par : " + port.ParamToString());
                    return 0;
                case "reglages":
                    var pilote = new TOptionPrinterDriver();
                    var fenetre = new Form() { Text = "Caisse", Width = 320, Height = 120 };
                    var bouton = new Button() { Text = "Imprimante…", Dock = DockStyle.Fill };
                    // The button passes the window as parent. When the settings window closes, the
                    // event prints the new settings to the console.
                    bouton.Click += (o, e) => pilote.Param(fenetre);
                    pilote.ApresParentReactive += (o, e) => Console.WriteLine(pilote.ParamToString());
                    fenetre.Controls.Add(bouton);
                    Application.Run(fenetre);
                    return 0;
            }
            Console.Error.WriteLine("mode inconnu : " + args[0]);
            return 2;
        }
    }
}
