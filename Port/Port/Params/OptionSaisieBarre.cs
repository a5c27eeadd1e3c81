using System.Collections.Generic;
using ralrifen_GestionStock.Metier.Mouvement;

namespace Port.Params
{
    /// <summary>Les saisies par codes-barres à imprimer (numéros de la table saisiebarre), leur nature et leur présentation.</summary>
    public class OptionSaisieBarre
    {
        public List<string> No_Entetes = new List<string>();
        public TypeSaisie TypeSaisie;
        public ParametrageEditionSaisieBarre OptionsEdition = new ParametrageEditionSaisieBarre();
    }
}
