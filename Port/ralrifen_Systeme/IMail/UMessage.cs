using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Mail;
using RepGestionBase;
using RepGestionBase.Utilitaire.IMessage;

namespace ralrifen_Systeme.IMail
{
    /// <summary>
    /// Un e-mail envoyé en SMTP : serveur, port et adresse d'expédition lus dans les paramètres de l'utilisateur
    /// (SmtpServeur, SmtpPort, SmtpExpediteur).
    /// </summary>
    public class UMessage
    {
        private readonly List<string> _Destinataires = new List<string>();
        private readonly List<UMessageAttachment> _PiecesJointes = new List<UMessageAttachment>();

        public string BigBody { get; set; }
        public string Subject { get; set; }

        public void AddRecipient(string address)
        {
            _Destinataires.Add(address);
        }

        public void AddAttachment(UMessageAttachment attachment)
        {
            _PiecesJointes.Add(attachment);
        }

        /// <summary>
        /// Envoie l'e-mail ; le nom d'expéditeur reçoit le nom du magasin (paramètre NomMagasin) à la place de {{mag}}. Lève une
        /// exception en cas d'échec. Les pièces jointes à supprimer le sont, envoyées ou non.
        /// </summary>
        public void Send(ContexteMetier ctx, string expediteurNom)
        {
            try
            {
                var p = ctx.UserParams;
                var nom = expediteurNom.Replace("{{mag}}", p.GetString("NomMagasin"));
                using (var mail = new MailMessage() { From = new MailAddress(p.GetString("SmtpExpediteur"), nom), Subject = Subject, Body = BigBody ?? "" })
                using (var smtp = new SmtpClient(p.GetString("SmtpServeur"), int.Parse(p.GetString("SmtpPort"), CultureInfo.InvariantCulture)))
                {
                    foreach (var d in _Destinataires)
                        mail.To.Add(d);
                    foreach (var pj in _PiecesJointes)
                        mail.Attachments.Add(new Attachment(pj.Chemin, Path.GetExtension(pj.Chemin) == ".pdf" ? "application/pdf" : "application/octet-stream") { Name = pj.Nom });
                    smtp.Send(mail);
                }
            }
            finally
            {
                foreach (var pj in _PiecesJointes)
                    if (pj.Supprimer)
                        File.Delete(pj.Chemin);
            }
        }
    }
}
