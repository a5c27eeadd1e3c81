/*
 * Keeps, for each value of the TypePortParam enum, a set of strings naming the class that handles
 * each kind of printed output, and defines an event argument carrying an untyped payload.
 * ParamPort builds one AssemblyPort per enum value in its constructor and fills every field with
 * the same default names, so all port types start identical until a caller overwrites a field. One
 * shared instance is created through the static OptionPort field.
 */
using System;
using System.Xml.Serialization;

namespace Port
{
    public class ParamPort
    {
        /// <summary>
        /// The array length is the count of enum values, and entries are found by casting an enum
        /// value to int. This relies on the values running from 0 to count minus one; a value
        /// outside that range would throw IndexOutOfRangeException.
        /// </summary>
        public AssemblyPort[] Assembly = new AssemblyPort[System.Enum.GetValues(typeof(TypePortParam)).Length];
        public ParamPort()
        {
            // Entries must be created before the defaults are written, because a new array of a
            // class type holds only null references and _DefautPlug would throw
            // NullReferenceException on them.
            for (int i = 0; i < Assembly.Length; i++) Assembly[i] = new AssemblyPort();
            foreach (TypePortParam type in System.Enum.GetValues(typeof(TypePortParam))) { _DefautPlug(type); }
            
        }
        /// <summary>
        /// Overwrites every field of one entry with a string of the form Namespace.Type,
        /// AssemblyName; the values do not depend on TypePort, so each entry receives the same
        /// names.
        /// </summary>
        private void _DefautPlug(TypePortParam TypePort)
        {
            Assembly[(int)TypePort].Ticket = "ImpressionDirect.Ticket.TicketEpson,ImpressionDirect";
            Assembly[(int)TypePort].BandCaisse = "ImpressionDirect.BandeCaisse.BandeCaisseEpson,ImpressionDirect";
            Assembly[(int)TypePort].Tiroir = "ImpressionDirect.Tiroir.TiroirEpson,ImpressionDirect";
            Assembly[(int)TypePort].Cheque = "ImpressionDirect.Cheque.ChequeEpson,ImpressionDirect";
            Assembly[(int)TypePort].Facturette = "ImpressionDirect.Facturette.FacturetteEpson,ImpressionDirect";
            Assembly[(int)TypePort].Z = "ImpressionDirect.Z.ZEpson,ImpressionDirect";
            Assembly[(int)TypePort].Bon = "ImpressionDirect.Ticket.PBon,ImpressionDirect";
            Assembly[(int)TypePort].BonCD = "ImpressionDirect.Ticket.PBonCD,ImpressionDirect";
            Assembly[(int)TypePort].EditSaisieBarre = "ImpressionDirect.SaisieBar.EditSaisieBarre,ImpressionDirect";
            Assembly[(int)TypePort].EtiquetteBons = "ImpressionDirect.Eltron.EltronBon, ImpressionDirect";
            Assembly[(int)TypePort].EtiquetteClient = "ImpressionDirect.Eltron.EltronCli, ImpressionDirect";
            Assembly[(int)TypePort].EtiquetteCarteInterne = "ImpressionDirect.Eltron.EltronCarteInterne, ImpressionDirect";
            Assembly[(int)TypePort].EditionDesVente = "ImpressionDirect.Edition.EditionDesVente, ImpressionDirect";
            Assembly[(int)TypePort].MessageDefectueux = "ImpressionDirect.Edition.EMessageDefectueux, ImpressionDirect";
            Assembly[(int)TypePort].TestImpressionTicket = "ImpressionDirect.Ticket.TestImpressionTicket, ImpressionDirect";
            Assembly[(int)TypePort].TestImpressionEltron = "ImpressionDirect.Eltron.TestImpressionEltron, ImpressionDirect";
            Assembly[(int)TypePort].TicketCartePrePayer = "ImpressionDirect.Ticket.TicketCartePrePayer, ImpressionDirect";
            Assembly[(int)TypePort].TicketService = "ImpressionDirect.Ticket.TicketService, ImpressionDirect";
            Assembly[(int)TypePort].ImpressionTransfert = "ImpressionDirect.SaisieBar.ImpressionTransfert, ImpressionDirect";
            Assembly[(int)TypePort].TicketCartePrePayerNF525 = "ImpressionDirect.Ticket.TicketCartePrePayerNF525, ImpressionDirect";
            Assembly[(int)TypePort].LogBand= "ImpressionDirect.BandeCaisse.LogBand,ImpressionDirect";


        }

        /// <summary>
        /// The static initializer runs the constructor once, so every reader of OptionPort shares
        /// and changes the same array and entries.
        /// </summary>
        public static ParamPort OptionPort = new ParamPort();

    }
    /// <summary>
    /// Each field holds one type name as a string and stays empty until ParamPort fills it.
    /// </summary>
    public class AssemblyPort
    {
        public AssemblyPort() { }
        public string Ticket = "";
        public string BandCaisse = "";
        public string Tiroir = "";
        public string Cheque = "";
        public string Facturette = "";
        public string Z = "";
        public string Bon = "";
        public string BonCD = "";
        public string EditSaisieBarre = "";
        public string EtiquetteBons = "";
        public string EtiquetteClient = "";
        public string EtiquetteCarteInterne = "";
        public string EditionDesVente = "";
        public string MessageDefectueux = "";
        public string TestImpressionTicket = "";
        public string TestImpressionEltron = "";
        public string TicketCartePrePayer = "";
        public string TicketService = "";
        public string ImpressionTransfert = "";
        public string TicketCartePrePayerNF525 = "";
        public string LogBand = "";      
    }
    public class DataReceivedPortEventArgs : EventArgs
    {
        /// <summary>
        /// Untyped payload; it stays null when the parameterless constructor is used, so readers
        /// should check it before casting.
        /// </summary>
        public object Type;
        public DataReceivedPortEventArgs() { }
        /// <summary>
        /// Chains to the parameterless constructor, then stores the given object as it is.
        /// </summary>
        public DataReceivedPortEventArgs(object Type) : this()
        {
            this.Type = Type;
        }
    }
}
