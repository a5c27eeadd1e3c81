/*
 * Reads one service's title and ticket text through the context's per-row reader callback; when no
 * row has that number, the returned object's InfoService stays null.
 */
using RepGestionBase;

namespace ralrifen_GestionStock.Metier.Vente
{
    /// <summary>Un service vendu (retouche, réparation...) dont la caisse imprime le ticket (table service).</summary>
    public class MetierTicketService
    {
        public InfoService InfoService { get; private set; }

        public static MetierTicketService Load(ContexteMetier ctx, long noService)
        {
            var service = new MetierTicketService();
            // Each matching row replaces InfoService, so if several rows matched, the last one
            // read would be kept.
            ctx.SQLReader("SELECT titre, texte_ticket FROM service WHERE no_service = @p0",
                r => service.InfoService = new InfoService() { Titre = r.DataReader.GetString(0), TextTicket = r.DataReader.GetString(1) }, noService);
            return service;
        }
    }
}
