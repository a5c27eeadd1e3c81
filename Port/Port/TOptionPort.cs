/*
 * Base of the till's output devices. It keeps the port type, a lock for subclasses and an event
 * for the settings window, and declares the printing and setup operations that each device kind
 * implements. PrintTicket and OpenTiroir are public wrappers that pass their arguments unchanged
 * to protected abstract methods, so callers have one entry point while subclasses do the work.
 * Instances are marked serializable, and the event's field is excluded, so its handlers are never
 * written out with a device.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using RepGestionBase;
using RepGestionBase.Metier;
using ralrifen_Ventes;
using ralrifen_GestionStock.Metier.Vente;

namespace Port
{
    /// <summary>
    /// Un périphérique de caisse (imprimante…) : ses réglages et ses impressions. La caisse appelle les
    /// méthodes publiques ; PrintTicket et OpenTiroir passent par les méthodes protégées des ports.
    /// </summary>
    [Serializable]
    public abstract class TOptionPort
    {
        public TypeDePort TypeDePort { get; set; }

        /// <summary>Une impression de bon à la fois (voir PrintBon).</summary>
        protected readonly object LockObject = new object();

        /// <summary>Levé quand la fenêtre de réglage se ferme et rend la main à sa fenêtre parente.</summary>
        [field: NonSerialized]
        public event EventHandler ApresParentReactive;

        protected void OnApresParentReactive()
        {
            // The null-conditional call does nothing when no handler is subscribed. Only
            // subclasses can raise the event, since this method is protected.
            ApresParentReactive?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The wrapper always passes its own forcePhysique value, so the default declared on the
        /// abstract method never applies through this path.
        /// </summary>
        public void PrintTicket(ContexteMetier ctx, long? noLigVte, bool sansPrix, bool forcePhysique = false)
        {
            PrintTicketCode(ctx, noLigVte, sansPrix, forcePhysique);
        }

        /// <summary>
        /// This overload takes the sale itself instead of a sale line number. Because both long?
        /// and MetierDebit accept null, a bare null literal as the second argument is ambiguous and
        /// does not compile.
        /// </summary>
        public void PrintTicket(ContexteMetier ctx, MetierDebit vente, bool sansPrix, bool forcePhysique = false)
        {
            PrintTicketCode(ctx, vente, sansPrix, forcePhysique);
        }

        public void OpenTiroir(ContexteMetier ctx)
        {
            OpenTiroirCode(ctx);
        }

        public abstract IPort CreatePort();
        public abstract bool IsParametrage { get; }
        public abstract bool IsVirtuel { get; }
        public abstract string ParamToString();
        public abstract void Param(Form Parent);
        public abstract TypePortParam TypePortParam { get; }
        protected abstract void PrintTicketCode(ContexteMetier ContexteMetier, long? no_ligvte, bool SansPrix, bool ForcePhysique = false);
        protected abstract void PrintTicketCode(ContexteMetier Source, MetierDebit MetierDebit, bool SansPrix, bool ForcePhysique = false);
        public abstract void PrintFacturette(ContexteMetier Source, MetierDebit MetierDebit, MetierFacture MetierFacture);
        public abstract void TicketCartePrePayer(ContexteMetier ContexteMetier, MetierCPCarte MetierCPCarte, MetierDebit MetierDebit);
        public abstract void TicketService(ContexteMetier ContexteMetier, MetierTicketService MetierTicketService, MetierDebit MetierDebit,
            string[] Message, DateTime? DatePrevisionnel, int CptPrint, long? code = null);
        public abstract void PrintBandeCaisse(ContexteMetier Source, MetierDebit MetierDebit);
        public abstract void PrintCheque(ContexteMetier Source, OptionCheque OptionCheque);
        /// <summary>
        /// PrintZ and EditionDesVente take the same period, shop list and till-range arguments that
        /// FilterComponent.CreateForEntvte gathers.
        /// </summary>
        public abstract void PrintZ(ContexteMetier Source, DateTime DateDeb, DateTime DateFin, List<string> ListMags,
            bool TouteCaisse, int CaisseDeb, int CaisseFin, bool RemiseBanque, bool Bons, bool RemiseEs, bool CumuleZ = false);
        protected abstract void OpenTiroirCode(ContexteMetier Source);
        public abstract void PrintLogBand(ContexteMetier Source, List<string> ListLog);
        public abstract void PrintBon(ContexteMetier ContexteMetier, MetierBon Bon, string no_magasin, MetierDebit MetierDebit = null);
        public abstract void PrintBonCD(ContexteMetier Source, MetierDebit.ModReg ModReg);
        public abstract void PrintSaisieBarre(ContexteMetier Source, Params.OptionSaisieBarre Params);
        public abstract void PrintEtiquetteBon(ContexteMetier Source, OptionBons OptionsBons);
        public abstract void PrintEtiquetteClient(ContexteMetier Source, OptionClients OptionClients);
        public abstract void PrintEtiquetteCarteInterne(ContexteMetier Source, string No_CP_Carte);
        public abstract void EditionDesVente(ContexteMetier Source, DateTime DateDeb, DateTime DateFin, List<string> ListMags,
            bool TouteCaisse, int CaisseDeb, int CaisseFin, bool EditLibelle, bool FiltreH, DateTime HeureDeb, DateTime HeureFin,
            bool FiltreD, long CodeDeb, long CodeFin);
        public abstract void MessageDefectueur(ContexteMetier Source, string Message, string Code);
        public abstract void TestImpressionTicket(ContexteMetier Source);
        public abstract void TestImpressionEltron(ContexteMetier Source);
        public abstract void ImpressionTransfert(ContexteMetier Source, Params.OptionSaisieBarre OptionSaisieBarre);
    }
}
