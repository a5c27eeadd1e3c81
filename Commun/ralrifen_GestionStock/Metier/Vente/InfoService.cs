/*
 * Holds a title and a ticket text as two plain public fields.
 */
namespace ralrifen_GestionStock.Metier.Vente
{
    public class InfoService
    {
        public string Titre;
        public string TextTicket;
    }
}
