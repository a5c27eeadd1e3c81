using RepMetier;

namespace RepGestionBase
{
    /// <summary>Options de vente lues dans les paramètres de l'utilisateur.</summary>
    public class OptionVente
    {
        private readonly ParametresUtilisateur _Parametres;

        public OptionVente(ParametresUtilisateur parametres)
        {
            _Parametres = parametres;
        }

        /// <summary>Le corps de l'e-mail qui accompagne un ticket en PDF.</summary>
        public string ParamsMessageTicketPDF
        {
            get { return _Parametres.GetString("ParamsMessageTicketPDF"); }
        }

        /// <summary>
        /// Les textes d'impression d'un type de bon, lus sous les clés ParamsBons&lt;type&gt;Titre, …Textdebut,
        /// …TextFin et …Support (type sans son préfixe tb, ex. ParamsBonsMediaAchatTitre) ; ceux du chèque cadeau
        /// sous ParamsBonscadeauxTitre, …Textdebut, …TextFin et …Support.
        /// </summary>
        public TypeParametre.OptionsBon SelectParamBon(TypeBon type)
        {
            var cle = type == TypeBon.tbMediaVente ? "ParamsBonscadeaux" : "ParamsBons" + type.ToString().Substring(2);
            int support;
            int.TryParse(_Parametres.GetString(cle + "Support"), out support);
            return new TypeParametre.OptionsBon()
            {
                Titre = _Parametres.GetString(cle + "Titre"),
                LireTextDebut = () => _Parametres.GetString(cle + "Textdebut"),
                LireTextFin = () => _Parametres.GetString(cle + "TextFin"),
                Support = (TypeParametre.OptionsBon.TSupport)support
            };
        }
    }
}
