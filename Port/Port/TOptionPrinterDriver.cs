/*
 * Renders point-of-sale documents (sale receipts, prepaid-card and service tickets, vouchers,
 * cheques, deferred-cheque slips, barcode-entry sheets, sales listings and log strips) from named
 * CustomReport templates and prints them on the Windows printer whose name is stored in
 * PrinterName. Most methods follow the same path: fill a CustomReportOptions with named values,
 * build the report for a record key, then call Print(PrinterName). For receipts, prepaid cards,
 * service tickets and vouchers, when Email is set and the sale is flagged IsPostEMail, the report
 * is first rendered to PDF and mailed to the customer's first address. A local ok flag stays false
 * if that attempt throws, so the paper print runs as a fallback. Param opens a printer picker
 * whose SelectionChanged handler writes PrinterName and Email back into this object, and PrintZ
 * instead prints a till summary edition through VReporter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing.Printing;
using System.Data;
using System.Windows.Forms;
using System.Net.Mail;
using Microsoft.Win32;
using System.IO.Ports;
using RepGestionBase;
using RepGestionBase.Metier;
using ManagedReports.Elements;
using CustomReports;
using PdfSharp.Drawing;
using ralrifen_Ventes;
using ralrifen_GestionStock.Metier.Mouvement;
using ralrifen_GestionStock.Metier.Vente;
using TemplateObjet;
using TemplateObjet.ParamsControl;


namespace Port
{
	/// <summary>
	/// Marked [Serializable], so the public fields PrinterName and Email travel with any binary
	/// serialization of this option object.
	/// </summary>
	[Serializable]
	public class TOptionPrinterDriver : TOptionPort
	{
		/// <summary>
		/// Printer name handed to every Print call and to the PrintDocument in OpenTiroirCode;
		/// Param treats the default value as no printer chosen and preselects nothing.
		/// </summary>
		public string PrinterName = "Aucune";
		/// <summary>
		/// When true, documents for sales flagged IsPostEMail are mailed as PDF instead of printed;
		/// IsVirtuel also reports this value.
		/// </summary>
		public bool Email = false;

		public TOptionPrinterDriver()
		{
			// Tags the base option as a printer port so callers can tell it apart from other port
			// kinds.
			base.TypeDePort = TypeDePort.Printer;
		}

		public override IPort CreatePort()
		{
			return null; // impossible : imprimante virtuelle
		}

		public override bool IsParametrage
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// A driver counts as virtual only while e-mail delivery is turned on.
		/// </summary>
		public override bool IsVirtuel
		{
			get
			{
				return Email;
			}
		}

		/// <summary>
		/// Example: PrinterName "Caisse1" with Email true gives the pattern "Imprimante Windows
		/// {0}{1}" filled with "Caisse1" and " + Email", passed through the resource pack's
		/// StringFormat.
		/// </summary>
		public override string ParamToString()
		{
			return LoadResources.LoadPack.StringFormat("Imprimante Windows {0}{1}", PrinterName, Email ? " + Email" : "");
		}

		/// <summary>
		/// Lists every installed printer as a tuple whose display text and value are both the
		/// printer name, so Item2 can be cast back to string in browse_SelectionChanged.
		/// </summary>
		public override void Param(Form Parent)
		{			
			SaisieParamDriver browse = new SaisieParamDriver(LoadResources.LoadPack.Translate("Choisissez une imprimante à utiliser"));
			List<Tuple<string, object>> list = new List<Tuple<string, object>>();
			foreach(string p in PrinterSettings.InstalledPrinters)
				list.Add(new Tuple<string, object>(p, p));
			browse.Liste = list;
			// Preselects the current printer only when one has been chosen; a new option leaves
			// the list unselected.
			if (PrinterName != "Aucune")
				browse.Selected = new Tuple<string, object>(PrinterName, PrinterName);
			browse.Email = Email;
			// Settings are not read back after ShowOwned; each selection change in the dialog
			// writes them into the fields directly.
			browse.SelectionChanged += new EventHandler(browse_SelectionChanged);
			browse.ApresParentReactive +=new EventHandler(browse_ApresParentReactive);
			browse.ShowOwned(Parent);
		}

		/// <summary>
		/// Relays the dialog's parent-reactivated event to this option's own listeners.
		/// </summary>
		void browse_ApresParentReactive(object sender, EventArgs e)
		{
			OnApresParentReactive();
		}

		public override TypePortParam TypePortParam
		{
			get
			{
				return TypePortParam.Printer;
			}
		}

		/// <summary>
		/// Copies the dialog's current printer and e-mail choice into the fields on every change;
		/// g.Selected must be set when this fires, because a null Selected throws here.
		/// </summary>
		void browse_SelectionChanged(object sender, EventArgs e)
		{
			SaisieParamDriver g = (SaisieParamDriver)sender;
			PrinterName = (string)g.Selected.Item2;
			Email = g.Email;
		}

		/// <summary>
		/// Does nothing without a sale line number, picks the no-price or normal receipt template
		/// from SansPrix, then either mails or prints it keyed by that line number.
		/// </summary>
		protected override void PrintTicketCode(ContexteMetier ContexteMetier, long? no_ligvte, bool SansPrix, bool ForcePhysique = false)
		{
			if (!no_ligvte.HasValue)
				return;
			CustomReport Report;
			if (SansPrix)
				Report = new CustomReport(ContexteMetier, "TICKET_CAISSE_SANSPRIX_DEFAUT");
			else
				Report = new CustomReport(ContexteMetier, "TICKET_CAISSE_DEFAUT");

			bool ok = false;
			CustomReportOptions options = new CustomReportOptions();

			// Loads the sale from its line number; its card, day and customer data feed the
			// options, the e-mail subject and the recipient.
			ralrifen_Ventes.MetierDebit Vte = ralrifen_Ventes.MetierDebit.LoadLigVte(ContexteMetier, no_ligvte.Value, true, true);

            // For a loyalty-card sale, stores the remaining points at the sale date and the
            // loyalty text; each '\n' becomes '§', so "A\nB" is passed as "A§B".
            if (Vte.IsCarte())
            {
                int point = Vte.MetierCarteClient.GetPointFlottantRestant(Vte.MetierJourneeVente.GetEntVteDateVte());
                options.Set("point", point);

                string message = Vte.GetTextTicketFidelite(Vte.MetierJourneeVente.GetNumberFormatInfo());
                message = message.Replace('\n', '§');
                options.Set("messagefid", message);
            }
            else
            {
                // Non-card sales still set both keys, to 0 and "", so the template always finds
                // them.
                options.Set("point", 0);
                options.Set("messagefid", "");
            }

            // ForcePhysique sends the receipt to paper even when e-mail delivery is on and the
            // sale is flagged.
            if (Email && !ForcePhysique && Vte.IsPostEMail)
			{
				// c'est une vente postemail
				try
				{
					// PDF page box of 80 by 113; the same box is used by all four e-mail paths in
					// this class.
					XRect XPos = new XRect();
					XPos.Height = 113;
					XPos.Width = 80;
					ralrifen_Systeme.IMail.UMessage message = new ralrifen_Systeme.IMail.UMessage();

					message.BigBody = ContexteMetier.UserParams.LocalComportement.OptionVente.ParamsMessageTicketPDF;

					// Gift receipts get their own subject; in both, {0:d} is the sale date in
					// short-date form and {1} is the store name.
					if (SansPrix)
						message.Subject = LoadResources.LoadPack.StringFormat(
							"Votre ticket à donner avec votre cadeau de {1} du {0:d}", Vte.MetierJourneeVente.GetEntVteDateVte(), Vte.MetierJourneeVente.GetNomMagasin());
					else
						message.Subject = LoadResources.LoadPack.StringFormat(
							"Votre ticket de {1} du {0:d}", Vte.MetierJourneeVente.GetEntVteDateVte(), Vte.MetierJourneeVente.GetNomMagasin());
					message.AddRecipient(Vte.MetierCarteClient.GetMembreMail1());
					// Renders the PDF with the line number as key; no_ligvte always has a value
					// here because of the early return, so the null branch is never taken.
					message.AddAttachment(RepGestionBase.Utilitaire.IMessage.UMessageAttachment.CreateFromFile(
						Report.BuildAndRenderToPDF(ContexteMetier, null, options,
								XPos, true, no_ligvte.HasValue ? no_ligvte.Value.ToString() : null),
						message.Subject, null, true));
					message.Send(ContexteMetier, "{{mag}}");
					// Set only after Send returns, so an exception at any earlier step leaves ok
					// false.
					ok = true;
				}
				catch (Exception X)
				{
					// The failure is logged as a warning and swallowed, so the caller sees a
					// normal return and the paper print below runs instead.
					ContexteMetier.Logs.Warning("Erreur d'envoie d'e-mail ticket", X);
				}
			}
			// Paper print runs when e-mail was not attempted or did not complete.
			if (!ok)
			{
				Report.BuildAndRender(ContexteMetier, null, options, null, no_ligvte.HasValue ? no_ligvte.Value.ToString() : null).Print(PrinterName);
			}
		}

		public override void PrintFacturette(ContexteMetier Source, MetierDebit MetierDebit, MetierFacture MetierFacture)
		{
			throw new Exception("En cours de Développement ");
		}

		/// <summary>
		/// Forwards the sale's line number; a sale without one ends in the early return of the
		/// other overload.
		/// </summary>
		protected override void PrintTicketCode(ContexteMetier Source, MetierDebit MetierDebit, bool SansPrix, bool ForcePhysique = false)
		{
			PrintTicketCode(Source, MetierDebit.GetLigVteNoLigVte(), SansPrix, ForcePhysique);
		}

		/// <summary>
		/// Prepaid-card ticket built from the card's value, validity and start dates and barcode; a
		/// null MetierDebit skips e-mail and goes straight to paper.
		/// </summary>
		public override void TicketCartePrePayer(ContexteMetier ContexteMetier, MetierCPCarte MetierCPCarte, MetierDebit MetierDebit)
		{
			CustomReport Report = new CustomReport(ContexteMetier,
								   "TICKET_CARTE_PREPAYEE_DEFAUT");
			CustomReportOptions Opts = new CustomReportOptions();
			Opts.Set("valeur", MetierCPCarte.GetCPCarteValeur());
			// Dates use the {0:d} short-date pattern of the current culture.
			Opts.Set("date_validite", string.Format("{0:d}", MetierCPCarte.GetCPCarteDateValidite()));
			Opts.Set("date_depart", string.Format("{0:d}", MetierCPCarte.GetCPCarteDateDepart()));
			Opts.Set("code_barre", MetierCPCarte.GetCodeCode());
			bool ok = false;
			if (Email && MetierDebit != null && MetierDebit.IsPostEMail)
			{
				// c'est une vente postemail
				try
				{
					XRect XPos = new XRect();
					XPos.Height = 113;
					XPos.Width = 80;
					ralrifen_Systeme.IMail.UMessage message = new ralrifen_Systeme.IMail.UMessage();

					message.BigBody = ContexteMetier.UserParams.LocalComportement.OptionVente.ParamsMessageTicketPDF;

					message.Subject = LoadResources.LoadPack.StringFormat(
						"Votre ticket de carte pré-payée de {1} du {0:d}", MetierDebit.MetierJourneeVente.GetEntVteDateVte(), 
						MetierDebit.MetierJourneeVente.GetNomMagasin());
					message.AddRecipient(MetierDebit.MetierCarteClient.GetMembreMail1());
					message.AddAttachment(RepGestionBase.Utilitaire.IMessage.UMessageAttachment.CreateFromFile(
						Report.BuildAndRenderToPDF(ContexteMetier, null, Opts, 
								XPos, true, MetierCPCarte.GetCPCarteNoCPCarte().HasValue ? 
									MetierCPCarte.GetCPCarteNoCPCarte().Value.ToString() :
									null),
						message.Subject, null, true));
					message.Send(ContexteMetier, "{{mag}}");
					ok = true;
				}
				catch (Exception X)
				{
					ContexteMetier.Logs.Warning("Erreur d'envoie d'e-mail carte pre-payée", X);
				}
			}
			if (!ok)
			{
				// The report key is the card number as text, or null when the card has none.
				Report.BuildAndRender(ContexteMetier, null, Opts, null, MetierCPCarte.GetCPCarteNoCPCarte().HasValue ?
					MetierCPCarte.GetCPCarteNoCPCarte().Value.ToString() : null)
				.Print(PrinterName);
			}
		}
        
		/// <summary>
		/// Does nothing when the sale has no line number; otherwise fills message, title, text,
		/// planned date and code, and adds member data for card sales.
		/// </summary>
		public override void TicketService(ContexteMetier ContexteMetier, ralrifen_GestionStock.Metier.Vente.MetierTicketService MetierTicketService, ralrifen_Ventes.MetierDebit MetierDebit, string[] Message, DateTime? DatePrevisionnel, int CptPrint, long? code = null)
		{
			if (MetierDebit.GetLigVteNoLigVte().HasValue)
			{
				CustomReport Report = new CustomReport(ContexteMetier, "TICKET_SERVICE_DEFAUT");
				CustomReportOptions Opts = new CustomReportOptions();

				Opts.Set("message", Message);
				Opts.Set("titre", MetierTicketService.InfoService.Titre);
				Opts.Set("texte", MetierTicketService.InfoService.TextTicket);
				// A missing planned date becomes "" and a missing code becomes 0, so both keys are
				// always present.
				Opts.Set("datepre", DatePrevisionnel == null ? "" : string.Format("{0:d}", DatePrevisionnel.Value));
				Opts.Set("code", code == null ? 0 : code.Value);
				_InfoMembreToCustomReportOptions(MetierDebit, ref Opts);

				bool ok = false;
				// E-mail is tried only when CptPrint is 1, so later copies of the same service
				// ticket always go to paper.
				if (Email && MetierDebit != null && CptPrint == 1)
				{
					// c'est une vente postemail
					if (MetierDebit.IsPostEMail)
					{
						try
						{
							XRect XPos = new XRect();
							XPos.Height = 113;
							XPos.Width = 80;
							ralrifen_Systeme.IMail.UMessage message = new ralrifen_Systeme.IMail.UMessage();

							message.BigBody = ContexteMetier.UserParams.LocalComportement.OptionVente.ParamsMessageTicketPDF;
							// Subject adds the service title in upper case inside brackets after
							// the date and store name.
							message.Subject = LoadResources.LoadPack.StringFormat(
								"Votre ticket de [{2}] de {1} du {0:d}", MetierDebit.MetierJourneeVente.GetEntVteDateVte(),
								MetierDebit.MetierJourneeVente.GetNomMagasin(), MetierTicketService.InfoService.Titre.ToUpper());
							message.AddRecipient(MetierDebit.MetierCarteClient.GetMembreMail1());
							message.AddAttachment(RepGestionBase.Utilitaire.IMessage.UMessageAttachment.CreateFromFile(
								Report.BuildAndRenderToPDF(ContexteMetier, null, Opts,
										XPos, true, MetierDebit.GetLigVteNoLigVte().Value.ToString()),
								message.Subject, null, true));
							message.Send(ContexteMetier, "{{mag}}");
							ok = true;
						}
						catch (Exception X)
						{
							ContexteMetier.Logs.Warning("Erreur d'envoie d'e-mail ticket de service", 
								X);
						}
					}
				}
				if (!ok)
				{
					Report.BuildAndRender(ContexteMetier, null, Opts, null, 
						MetierDebit.GetLigVteNoLigVte().Value.ToString())
						.Print(PrinterName);
				}
			}
		}

		/// <summary>
		/// Prints the till strip for one sale line with empty options; a sale without a line number
		/// prints nothing.
		/// </summary>
		public override void PrintBandeCaisse(ContexteMetier Source, MetierDebit MetierDebit)
		{
			if (!MetierDebit.GetLigVteNoLigVte().HasValue)
				return;

			CustomReport Report = new CustomReport(Source, "BANDE_CAISSE_DEFAUT");
			CustomReportOptions Opts = new CustomReportOptions();

			Report.BuildAndRender(Source, null, Opts, null, 
				MetierDebit.GetLigVteNoLigVte().Value.ToString())
				.Print(PrinterName);
		}

		/// <summary>
		/// Cheque data comes entirely from options, so the record key is the constant "0".
		/// </summary>
		public override void PrintCheque(ContexteMetier Source, OptionCheque OptionCheque)
		{
			CustomReport Report = new CustomReport(Source, "CHEQUE_CAISSE_DEFAUT");
			CustomReportOptions Opts = new CustomReportOptions();

			Opts.Set("date", string.Format("{0:d}", OptionCheque.Date));
			Opts.Set("montant", OptionCheque.Montant);
			Opts.Set("ordre", OptionCheque.OrdreCheque);
			Opts.Set("ville", OptionCheque.Ville);

			Report.BuildAndRender(Source, null, Opts, null, "0").Print(PrinterName);
		}

		/// <summary>
		/// Builds a till summary edition from Parametre.CurrentUser.Params rather than Source;
		/// Source only supplies the progress display.
		/// </summary>
		public override void PrintZ(ContexteMetier Source, DateTime DateDeb, DateTime DateFin, List<string> ListMags, 
			bool TouteCaisse, int CaisseDeb, int CaisseFin, bool RemiseBanque, bool Bons, bool RemiseEs, bool CumuleZ=false)
		{
			EditionsSpec.Brouillard.BrouillardCaisse Edition = new EditionsSpec.Brouillard.BrouillardCaisse(Parametre.CurrentUser.Params);

			// Transformation, Click and EditionFin are always set; for example, Bons and CumuleZ
			// true gives Transformation|Click|Bon|CumulZ|EditionFin.
			Edition.BrouillardOptions = RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions.Transformation|
				RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions.Click;
			if (Bons)
				Edition.BrouillardOptions |= RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions.Bon;
			if (RemiseBanque)
				Edition.BrouillardOptions |= RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions.RemiseBanque;
			if (RemiseEs)
				Edition.BrouillardOptions |= RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions.RemiseEntreeSortie;
			if (CumuleZ)
				Edition.BrouillardOptions |= RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions.CumulZ;
            Edition.BrouillardOptions |= RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions.EditionFin;

            // Filters the sales headers by date range, till range (or all tills) and the listed
            // stores.
            Edition.Filters = Filters.FilterComponent.CreateForEntvte(LienSGBDM.SGBDM.ListeConnexions, Parametre.CurrentUser.Params,
                DateDeb, DateFin, TouteCaisse, CaisseDeb, CaisseFin, ListMags);
			LienSGBDM.Impressions.VReporter.BuildAndPrintTicket(Source.ProgressTraitment, Edition, LoadResources.LoadPack.CurrentCulture, PrinterName);
		}

		/// <summary>
		/// Sends a print job whose page handler draws nothing to PrinterName; when the name gives
		/// invalid printer settings, no job is sent and nothing is reported.
		/// </summary>
		protected override void OpenTiroirCode(ContexteMetier Source)
		{
			System.Drawing.Printing.PrintDocument p = new System.Drawing.Printing.PrintDocument();
			p.PrinterSettings.PrinterName = PrinterName;
			p.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(
				(sender, e) => { });
			if (p.PrinterSettings.IsValid)
				p.Print();
		}

		/// <summary>
		/// Joins the given characters into one string, e.g. ('A','B') gives "AB"; no characters
		/// gives "".
		/// </summary>
		private string stringCode(params char[] codes)
		{
			string result = "";
			foreach(char c in codes)
			{
				result += c.ToString();
			}
			return result;
		}

		/// <summary>
		/// Card sales only: adds member identity and, when the card has at least one code, the
		/// first code formatted as a barcode under code_client.
		/// </summary>
		private void _InfoMembreToCustomReportOptions(ralrifen_Ventes.MetierDebit Vte, ref CustomReportOptions Opts)
		{
			if (Vte.IsCarte())
			{
				_InfoMembre2ToCustomReportOptions(Vte.MetierCarteClient, ref Opts);
				if(Vte.MetierCarteClient.GetCodes().Count > 0)
					Opts.Set("code_client", 
						TemplateObjet.API.FormatString.FormatageCodeBarre(Vte.MetierCarteClient.GetCodes()[0].Code));
			}
		}

		/// <summary>
		/// Adds ident, nom and prenom only when the card belongs to a member; otherwise Opts is
		/// left unchanged.
		/// </summary>
		private void _InfoMembre2ToCustomReportOptions(ralrifen_Clients.MetierCarteClient Membre, ref CustomReportOptions Opts)
		{
			if (Membre.IsMembre())
			{
				Opts.Set("ident", Membre.GetMembreIdent());
				Opts.Set("nom", Membre.GetMembreNom());
				Opts.Set("prenom", Membre.GetMembrePrenom());
			}
		}

		/// <summary>
		/// Passes the log lines as one array option with constant key "0".
		/// </summary>
		public override void PrintLogBand(ContexteMetier Source, List<string> ListLog)
		{
			CustomReport Report = new CustomReport(Source, "LOGBAND_DEFAUT");
			CustomReportOptions Opts = new CustomReportOptions();

			Opts.Set("listlog", ListLog.ToArray());
			Report.BuildAndRender(Source, null, Opts, null, "0").Print(PrinterName);
		}

		/// <summary>
		/// Vouchers without a number are skipped; the lock serialises the overwrite of shared
		/// parameters, the render and the print count.
		/// </summary>
		public override void PrintBon(ContexteMetier ContexteMetier, MetierBon Bon, string no_magasin, MetierDebit MetierDebit = null)
		{
			if (!Bon.GetBonNoBon().HasValue)
				return;
			lock (LockObject) // pour les bon, il faut l'unicité d'exécution pour se compter proprement
			{
				// Options for this voucher type are read before the gift-voucher block; that block
				// then replaces only their Titre with the "fin" title.
				TypeParametre.OptionsBon boptions = ContexteMetier.UserParams.LocalComportement.OptionVente.SelectParamBon(Bon.GetBonTypeBon());
				CustomReportOptions Opts = new CustomReportOptions();
				CustomReport Report = new CustomReport(ContexteMetier, "BON_CAISSE_DEFAUT");
				// The saved values stay empty for other vouchers, and finally restores only for
				// gift vouchers, so these empty values are never written back.
				string save = "";
				string save2 = "";
				string save3 = "";
				// For gift vouchers the shared user parameters ParamsBonscadeauxTitre, Textdebut
				// and TextFin are overwritten with their "fin" variants for the duration of the
				// print, and the saved values are put back afterwards, even when the print or the
				// e-mail throws.
				if ((Bon.GetBonFlag() & (byte)MetierBon.TFlagBon.bonScadeaux) != 0)
				{
					boptions.Titre = ContexteMetier.UserParams.GetString("ParamsBonscadeauxTitrefin").Trim();
					save = ContexteMetier.UserParams.GetString("ParamsBonscadeauxTitre").Trim();
					save2 = ContexteMetier.UserParams.GetString("ParamsBonscadeauxTextdebut").Trim();
					save3 = ContexteMetier.UserParams.GetString("ParamsBonscadeauxTextFin").Trim();
					ContexteMetier.UserParams.SetValue("ParamsBonscadeauxTitre", ContexteMetier.UserParams.GetString("ParamsBonscadeauxTitrefin").Trim());
					ContexteMetier.UserParams.SetValue("ParamsBonscadeauxTextdebut", ContexteMetier.UserParams.GetString("ParamsBonscadeauxTextdebutfin").Trim());
					ContexteMetier.UserParams.SetValue("ParamsBonscadeauxTextFin", ContexteMetier.UserParams.GetString("ParamsBonscadeauxTextFinfin").Trim());
				}
				try
				{
					// A blank configured title falls back to the description of the voucher type
					// enum.
					string Titre = "";
					if (boptions.Titre.Trim() == "")
					{
						Titre = EnumDescription.ReturnDescription(Bon.GetBonTypeBon());
					}
					else
					{
						Titre = boptions.Titre.Trim();
					}
					Opts.Set("titre", Titre);

					Opts.Set("textedebut", boptions.TextDebutTicket);
					Opts.Set("textefin", boptions.TextFinTicket);

                    bool ok = false;
                    if (Email && MetierDebit != null)
                    {
                        // c'est une vente postemail
                        if (MetierDebit.IsPostEMail)
                        {
                            try
                            {
                                XRect XPos = new XRect();
                                XPos.Height = 113;
                                XPos.Width = 80;
                                ralrifen_Systeme.IMail.UMessage message = new ralrifen_Systeme.IMail.UMessage();

                                message.BigBody = ContexteMetier.UserParams.LocalComportement.OptionVente.ParamsMessageTicketPDF;
                                message.Subject = LoadResources.LoadPack.StringFormat(
                                    "Votre [{2}] de {1} du {0:d}", MetierDebit.MetierJourneeVente.GetEntVteDateVte(),
                                    MetierDebit.MetierJourneeVente.GetNomMagasin(), Titre);
                                message.AddRecipient(MetierDebit.MetierCarteClient.GetMembreMail1());
                                // GetBonNoBon() always has a value here because of the early
                                // return, so the key is the voucher number as text.
                                message.AddAttachment(RepGestionBase.Utilitaire.IMessage.UMessageAttachment.CreateFromFile(
                                    Report.BuildAndRenderToPDF(ContexteMetier, null, Opts,
                                            XPos, true, Bon.GetBonNoBon().ToString()),
                                    message.Subject, null, true));
                                message.Send(ContexteMetier, "{{mag}}");
                                ok = true;
                            }
                            catch (Exception X)
                            {
                                ContexteMetier.Logs.Warning("Erreur d'envoie d'e-mail ticket de bon", 
                                    X);
                            }
                        }
                    }
                    if (!ok)
                    {
                        Report.BuildAndRender(ContexteMetier, null, Opts, null, Bon.GetBonNoBon().ToString())
                            .Print(PrinterName);
                    }
                    // The print is counted only for EditionMultiple support and only after mail or
                    // print succeeds; a throw skips the count but still restores the parameters.
                    if (boptions.Support == TypeParametre.OptionsBon.TSupport.EditionMultiple)
					{
						Bon.CompteImpression(ContexteMetier);
					}
				}
				finally
				{
					// The flag is read again from the voucher, so the same vouchers that were
					// overwritten are the ones restored.
					if ((Bon.GetBonFlag() & (byte)MetierBon.TFlagBon.bonScadeaux) != 0)
					{
						ContexteMetier.UserParams.SetValue("ParamsBonscadeauxTitre", save);
						ContexteMetier.UserParams.SetValue("ParamsBonscadeauxTextdebut", save2);
						ContexteMetier.UserParams.SetValue("ParamsBonscadeauxTextFin", save3);
					}
				}
			}
		}

		/// <summary>
		/// Deferred-cheque slip: member data when the sale is a member sale, amount in the sale's
		/// number format, deferred date, keyed by the payment number, which must have a value.
		/// </summary>
		public override void PrintBonCD(ContexteMetier Source, MetierDebit.ModReg ModReg)
		{
			CustomReport Report = new CustomReport(Source, "BON_CHEQUEDIFF_CAISSE_DEFAUT");
			CustomReportOptions Opts = new CustomReportOptions();
			if (ModReg.MetierDebit.IsMembre())
			{
				_InfoMembre2ToCustomReportOptions(ModReg.MetierDebit.MetierCarteClient, ref Opts);
			}
			// "{0:n}" uses the sale's NumberFormatInfo, e.g. 1234.5 gives "1,234.50" when the
			// separators are ',' and '.' with two decimals.
			Opts.Set("montant", string.Format(
 ModReg.MetierDebit.MetierJourneeVente.GetNumberFormatInfo(), "{0:n}", ModReg.Rg));
			Opts.Set("date_diff", 
				string.Format("{0:d}", ModReg.Date_Dif));
			Report.BuildAndRender(Source, null, Opts, null, ModReg.No_ModReg.Value.ToString()).Print(PrinterName);
		}

		/// <summary>
		/// Prints nothing without header numbers; otherwise maps the entry type to a template and
		/// renders all header numbers together as keys.
		/// </summary>
		public override void PrintSaisieBarre(ContexteMetier Source, Port.Params.OptionSaisieBarre Params)
		{
			if (Params.No_Entetes == null || Params.No_Entetes.Count <= 0)
				return;

			string template_name = "";
			switch (Params.TypeSaisie)
			{
                case TypeSaisie.BonTransfert:
                    throw new NotImplementedException();
				case TypeSaisie.ChangementPrix:
					template_name = "SAISIE_BARRE_PRIX_CAISSE_DEFAUT"; break;
				case TypeSaisie.Inventaire:
					template_name = "SAISIE_BARRE_INV_CAISSE_DEFAUT"; break;
				case TypeSaisie.Livraison:
					template_name = "SAISIE_BARRE_REC_CAISSE_DEFAUT"; break;
				case TypeSaisie.RetourFournisseur:
					template_name = "SAISIE_BARRE_MVT_CAISSE_DEFAUT"; break;
				case TypeSaisie.Transfert:
					template_name = "SAISIE_BARRE_TRA_CAISSE_DEFAUT"; break;
                default:
                    throw new NotImplementedException();
			}

			CustomReport Report = new CustomReport(Source, template_name);
			CustomReportOptions Opts = new CustomReportOptions();

			_SetParamsBar(Params.OptionsEdition, ref Opts);
			Report.BuildAndRender(Source, null, Opts, null, Params.No_Entetes.ToArray()).Print(PrinterName);
		}

		/// <summary>
		/// Enum settings are passed as their int values and the two display flags as booleans.
		/// </summary>
		private void _SetParamsBar(Port.Params.ParametrageEditionSaisieBarre ParamsBar, ref CustomReportOptions Opts)
		{
			Opts.Set("crit", (int)ParamsBar.AffichageCriteres);
			Opts.Set("code_modele", ParamsBar.AfficherCodeModele);
			Opts.Set("lib_modele", ParamsBar.AfficherLibelleModele);
			Opts.Set("tri", (int)ParamsBar.TriCriteres);
		}

		public override void PrintEtiquetteBon(ContexteMetier Source, OptionBons OptionsBons)
		{
		}

		public override void PrintEtiquetteClient(ContexteMetier Source, OptionClients OptionClients)
		{
		}

		public override void PrintEtiquetteCarteInterne(ContexteMetier Source, string No_CP_Carte)
		{
		}

		/// <summary>
		/// Sales listing: every filter is passed as an option; dates use short-date form and hours
		/// "HH:mm", so 14:05 gives "14:05".
		/// </summary>
		public override void EditionDesVente(ContexteMetier Source, DateTime DateDeb, DateTime DateFin, 
			List<string> ListMags, bool TouteCaisse, int CaisseDeb, int CaisseFin, bool EditLibelle, 
			bool FiltreH, DateTime HeureDeb, DateTime HeureFin, bool FiltreD, long CodeDeb, long CodeFin)
		{
			CustomReport Report = new CustomReport(Source, "VENTES_CAISSE_DEFAUT");
			CustomReportOptions Opts = new CustomReportOptions();

			Opts.Set("date_deb", string.Format("{0:d}", DateDeb));
			Opts.Set("date_fin", string.Format("{0:d}", DateFin));
			Opts.Set("mags", ListMags.ToArray());
			Opts.Set("toute_caisse", TouteCaisse);
			Opts.Set("caisse_deb", CaisseDeb);
			Opts.Set("caisse_fin", CaisseFin);
			Opts.Set("edit_lib", EditLibelle);
			Opts.Set("filtre_h", FiltreH);
			Opts.Set("heure_deb", string.Format("{0:HH:mm}", HeureDeb));
			Opts.Set("heure_fin", string.Format("{0:HH:mm}", HeureFin));
			Opts.Set("filtre_d", FiltreD);
			Opts.Set("code_deb", CodeDeb);
			Opts.Set("code_fin", CodeFin);
			Report.BuildAndRender(Source, null, Opts, null, "0").Print(PrinterName);
		}

		public override void MessageDefectueur(ContexteMetier Source, string Message, string Code)
		{
			CustomReport Report = new CustomReport(Source, "MSG_DEFECTUEUX_CAISSE_DEFAUT");
			CustomReportOptions Opts = new CustomReportOptions();

			Opts.Set("message", Message);
			// An empty code becomes "0"; a null code is passed as is.
			if (Code == "")
				Code = "0";
			Opts.Set("code", Code);
			Report.BuildAndRender(Source, null, Opts, null, "0").Print(PrinterName);
		}

		/// <summary>
		/// Passes null options, so the point and messagefid values set by PrintTicketCode are
		/// absent from this test receipt.
		/// </summary>
		public override void TestImpressionTicket(ContexteMetier Source)
		{
			CustomReport Report = new CustomReport(Source, "TICKET_CAISSE_DEFAUT");
			/* On prends la dernière valeur dans ligvte */
			Report.BuildAndRender(Source, null, null, null, "SELECT no_ligvte FROM ligvte ORDER BY no_ligvte DESC LIMIT 1").Print(PrinterName);
		}

		public override void TestImpressionEltron(ContexteMetier Source)
		{
		}

		/// <summary>
		/// Uses the same bar settings as PrintSaisieBarre with a fixed transfer template, but
		/// without the empty-header check.
		/// </summary>
		public override void ImpressionTransfert(ContexteMetier Source, Port.Params.OptionSaisieBarre OptionSaisieBarre)
		{
			CustomReport Report = new CustomReport(Source, "TRANSFERT_TICKET_DEFAUT");
			CustomReportOptions Opts = new CustomReportOptions();

			_SetParamsBar(OptionSaisieBarre.OptionsEdition, ref Opts);
			Report.BuildAndRender(Source, null, Opts, null, OptionSaisieBarre.No_Entetes.ToArray()).Print(PrinterName);
		}
	}
}
