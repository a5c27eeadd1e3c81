using System.IO;

namespace RepGestionBase.Utilitaire.IMessage
{
    /// <summary>Une pièce jointe d'e-mail tirée d'un fichier.</summary>
    public class UMessageAttachment
    {
        public string Chemin { get; private set; }
        /// <summary>Nom du fichier joint, avec l'extension du fichier.</summary>
        public string Nom { get; private set; }
        /// <summary>Le fichier est supprimé une fois l'e-mail envoyé.</summary>
        public bool Supprimer { get; private set; }

        public static UMessageAttachment CreateFromFile(string path, string name, object contentId, bool supprimer)
        {
            return new UMessageAttachment() { Chemin = path, Nom = name + Path.GetExtension(path), Supprimer = supprimer };
        }
    }
}
